/*
 * Describes a merchant with its type, business type, tier, plan and status, the three enums for
 * these, the search filters for merchants, and a collection of merchants.
 */
namespace TorroZo.Common.Core.Accounts;

/// <summary>A merchant (the owner of a shop and its data).</summary>
public class Merchant : BaseEntity
{
    public string Name { get; set; } = "";
    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public MerchantType MerchantType { get; set; }
    /// <summary>
    /// Nullable, unlike MerchantType, so a merchant may have no business type.
    /// </summary>
    public MerchantBusinessType? BusinessType { get; set; }
    public string? Industry { get; set; }
    public MerchantTier Tier { get; set; }
    public string? SubscriptionPlan { get; set; }
    public EntityStatus Status { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    /// <summary>
    /// Nullable, while CreatedOnUtc is not, so a merchant never updated can have no update time.
    /// </summary>
    public DateTime? UpdatedOnUtc { get; set; }
}

/// <summary>
/// Values start at 1, so the default value 0 matches no named type.
/// </summary>
public enum MerchantType
{
    Business = 1,
    Individual = 2
}

public enum MerchantBusinessType
{
    Retail = 1,
    Wholesale = 2,
    Services = 3,
    Manufacturing = 4
}

public enum MerchantTier
{
    /// <summary>
    /// Free is 0, so a merchant whose tier is not set is on Free.
    /// </summary>
    Free = 0,
    Standard = 1,
    Professional = 2,
    Enterprise = 3
}

/// <summary>Filters of a merchant search; text filters are substring matches, date bounds inclusive.</summary>
public class MerchantQuery : EntityQuery
{
    public string? Search { get; set; }
    public string? Name { get; set; }
    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Industry { get; set; }
    public string? SubscriptionPlan { get; set; }
    /// <summary>
    /// These four filters are nullable, so a query can leave each of them unset.
    /// </summary>
    public MerchantType? MerchantType { get; set; }
    public MerchantBusinessType? BusinessType { get; set; }
    public MerchantTier? Tier { get; set; }
    public EntityStatus? Status { get; set; }
    public DateTime? CreatedOnUtcFrom { get; set; }
    public DateTime? CreatedOnUtcTo { get; set; }
    /// <summary>
    /// Bounds on the nullable UpdatedOnUtc.
    /// </summary>
    public DateTime? UpdatedOnUtcFrom { get; set; }
    public DateTime? UpdatedOnUtcTo { get; set; }
}

public class MerchantCollection : EntityCollection<Merchant>
{
}
