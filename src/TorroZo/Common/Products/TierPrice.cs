namespace TorroZo.Common.Products;

/// <summary>
/// A quantity-tier price of an old-catalogue product (long ids): applies to orders of
/// MinimumOrderQuantity..MaximumOrderQuantity, both inclusive.
/// </summary>
public class TierPrice : BaseEntity
{
    public PricePurpose PricePurpose { get; set; }
    public EntityStatus Status { get; set; }
    public long ProductId { get; set; }
    public long ProductVariantId { get; set; }
    public long TierPriceGroupId { get; set; }
    public int MinimumOrderQuantity { get; set; }
    public int MaximumOrderQuantity { get; set; }
}

/// <summary>What a price is for; stored as an int.</summary>
public enum PricePurpose
{
    Default = 0
}

public class TierPriceQuery : EntityQuery
{
    public PricePurpose[]? PricePurposes { get; set; }
    public EntityStatus[]? Statuses { get; set; }
    public long? ProductId { get; set; }
    public long? ProductVariantId { get; set; }
    public long? PriceGroupId { get; set; }
    public int? OrderingQuantity { get; set; }
}

public class TierPriceCollection : EntityCollection<TierPrice>
{
}
