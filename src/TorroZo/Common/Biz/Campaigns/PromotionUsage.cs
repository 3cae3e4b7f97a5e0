namespace TorroZo.Common.Biz.Campaigns;

/// <summary>One use of a promotion by a customer on an order.</summary>
public class PromotionUsage : BaseEntity
{
    public DbObjectId PromotionId { get; set; }
    public DbObjectId CustomerId { get; set; }
    public DateTime UsedAt { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal OrderTotal { get; set; }
}
