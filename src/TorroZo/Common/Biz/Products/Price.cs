namespace TorroZo.Common.Biz.Products;

/// <summary>A price of a product or variant for one purpose, valid between optional bounds.</summary>
public class Price : BaseEntity
{
    public DbObjectId ProductId { get; set; }
    public DbObjectId ProductVariantId { get; set; }
    public PricePurpose PricePurpose { get; set; }
    public PriceType PriceType { get; set; }
    public DateTime? ValidFromUtc { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public class PriceCollection : EntityCollection<Price>
{
}

/// <summary>Which prices to read: those of a product or variant, valid at a time (now when not given).</summary>
public class PriceQuery : EntityQuery
{
    public DbObjectId? ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
    public PricePurpose? PricePurpose { get; set; }
    public DateTime? ValidAtUtc { get; set; }
}

public enum PricePurpose
{
    Default = 0,
    Sale = 1,
    Wholesale = 2
}

public enum PriceType
{
    Standard = 0,
    Tier = 1
}
