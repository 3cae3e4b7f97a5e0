/*
 * Defines a merchant's stored request to upgrade or downgrade one subscription, with its lifecycle
 * status and its request and effective times.
 */
namespace TorroZo.Common.Biz.Subscriptions;

/// <summary>A requested upgrade or downgrade of a subscription, applied at its effective date.</summary>
public class SubscriptionChangeRequest : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId SubscriptionId { get; set; }
    public SubscriptionChangeType ChangeType { get; set; }
    public SubscriptionChangeStatus Status { get; set; }
    public DateTime RequestedOnUtc { get; set; }
    public DateTime? ScheduledEffectiveDateUtc { get; set; }
}

public enum SubscriptionChangeStatus
{
    /// <summary>
    /// Zero, so a new request whose Status is never set counts as pending.
    /// </summary>
    Pending = 0,
    Completed = 1,
    Cancelled = 2,
    Failed = 3
}

public enum SubscriptionChangeType
{
    Upgrade = 0,
    Downgrade = 1
}
