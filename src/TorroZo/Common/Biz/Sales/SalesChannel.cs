namespace TorroZo.Common.Biz.Sales;

/// <summary>A channel a merchant sells through.</summary>
public class SalesChannel : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = "";
}

public class SalesChannelCollection : EntityCollection<SalesChannel>
{
}

public class SalesChannelQuery : EntityQuery
{
    /// <summary>Empty lists the channels of every merchant.</summary>
    public DbObjectId? MerchantId { get; set; }
}
