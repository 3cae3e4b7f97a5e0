/*
 * Holds the old catalogue's product variant entity with its long account and product ids, a query
 * whose members name filters by status, account, product, barcode or sku, and name keywords, and a
 * collection of variants.
 */
namespace TorroZo.Common.Products;

/// <summary>A variant of an old-catalogue product (long ids), found by barcode, sku or name.</summary>
public class ProductVariant : BaseEntity
{
    public EntityStatus Status { get; set; }
    public long AccountId { get; set; }
    public long ProductId { get; set; }
    public string? Barcode { get; set; }
    public string? Sku { get; set; }
    public string? Name { get; set; }
}

public class ProductVariantQuery : EntityQuery
{
    public EntityStatus[]? Statuses { get; set; }
    public long AccountId { get; set; }
    public long ProductId { get; set; }
    public string? BarcodeOrSku { get; set; }
    public string? NameKeywords { get; set; }
}

public class ProductVariantCollection : EntityCollection<ProductVariant>
{
}
