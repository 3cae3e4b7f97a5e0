namespace TorroZo.Common.Directory;

/// <summary>A currency; OwnerMerchantId is null for one every merchant may use.</summary>
public class Currency : BaseEntity
{
    public EntityStatus Status { get; set; }
    public DbObjectId? OwnerMerchantId { get; set; }
    public string Name { get; set; } = "";
}

public class CurrencyQuery : EntityQuery
{
    public DbObjectId? MerchantId { get; set; }
}

public class CurrencyCollection : EntityCollection<Currency>
{
}
