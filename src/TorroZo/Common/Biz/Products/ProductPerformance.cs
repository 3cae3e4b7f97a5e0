namespace TorroZo.Common.Biz.Products;

/// <summary>
/// Sales figures of one product, in total and by sales channel and website (keyed by the
/// channel's or website's id).
/// </summary>
public class ProductPerformance : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId ProductId { get; set; }
    public int SalesCount { get; set; }
    public Dictionary<string, int> SalesChannelPerformances { get; set; } = [];
    public Dictionary<string, int> WebsitePerformances { get; set; } = [];
}

public class ProductPerformanceCollection : EntityCollection<ProductPerformance>
{
}
