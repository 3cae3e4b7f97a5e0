using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Products;

/// <summary>A merchant's catalogue product. Stored in "products", which the performance pipeline joins.</summary>
[DbCollection("products")]
public class Product : MerchantOwnedEntity
{
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public ProductType ProductType { get; set; }
    public DbObjectId ProductCategoryId { get; set; }
    public string ProductCategoryName { get; set; } = "";
    public WorkflowStatus Status { get; set; }
    public decimal StockUnitPrice { get; set; }
    public bool StockControlEnabled { get; set; }
    public bool ForceOutOfStock { get; set; }
}

public class ProductCollection : EntityCollection<Product>
{
}

public enum ProductType
{
    Physical = 0,
    Digital = 1,
    Service = 2
}

/// <summary>Publication status of a product, stored as an int (Active is 10, as in EntityStatus).</summary>
public enum WorkflowStatus
{
    Draft = 1,
    Active = 10,
    Inactive = 20,
    Deleted = 99
}

/// <summary>Which products (or their performance records) to read.</summary>
public class ProductQuery : EntityQuery
{
    public DbObjectId? OwnerMerchantId { get; set; }
    public DbObjectId? SalesChannelId { get; set; }
    public DbObjectId[]? CategoryIds { get; set; }
    public DbObjectId[]? ProductIds { get; set; }
    public IEnumerable<WorkflowStatus>? Statuses { get; set; }
    public DateTime? CreatedOnUtcFrom { get; set; }
    public DateTime? CreatedOnUtcTo { get; set; }
    public decimal? StockUnitPriceFrom { get; set; }
    public decimal? StockUnitPriceTo { get; set; }
}
