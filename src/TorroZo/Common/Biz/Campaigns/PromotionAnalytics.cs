/*
 * Holds one promotion's usage totals and averages; PromotionId is a string here, while Promotion
 * and PromotionUsage use DbObjectId ids.
 */
namespace TorroZo.Common.Biz.Campaigns;

/// <summary>Usage figures of one promotion.</summary>
public class PromotionAnalytics
{
    public string PromotionId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public int TotalUses { get; set; }
    /// <summary>
    /// Null when the promotion has no use limit, as in Promotion.MaxUses.
    /// </summary>
    public int? MaxUses { get; set; }
    public int UniqueCustomers { get; set; }
    public decimal TotalDiscountGiven { get; set; }
    public decimal TotalOrderValue { get; set; }
    public decimal AverageDiscountAmount { get; set; }
    public decimal AverageOrderValue { get; set; }
}
