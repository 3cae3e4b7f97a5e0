namespace TorroZo.Common.Biz.Search;

/// <summary>One search a customer made, and the product clicked in its results, if any.</summary>
public class SearchHistory : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CustomerId { get; set; }
    public string Query { get; set; } = "";
    public string NormalizedQuery { get; set; } = "";
    public DateTime SearchedOnUtc { get; set; }
    public bool ResultClicked { get; set; }
    public DbObjectId? ClickedProductId { get; set; }
}
