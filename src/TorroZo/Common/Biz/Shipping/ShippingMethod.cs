namespace TorroZo.Common.Biz.Shipping;

/// <summary>A way a merchant ships orders.</summary>
public class ShippingMethod : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = "";
}

public class ShippingMethodCollection : EntityCollection<ShippingMethod>
{
}

public class ShippingMethodQuery : EntityQuery
{
    /// <summary>Empty lists the methods of every merchant.</summary>
    public DbObjectId? OwnerMerchantId { get; set; }
}
