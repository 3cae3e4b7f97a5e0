/*
 * One billing attempt of a subscription: its period, amount, status, attempt count and optional
 * retry date.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Subscriptions;

/// <summary>One billing attempt of a subscription for a period.</summary>
public class SubscriptionBillingRecord : MerchantOwnedEntity
{
    public DbObjectId SubscriptionId { get; set; }
    public DateTime BillingDate { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
    public decimal Amount { get; set; }
    public BillingStatus Status { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? NextRetryDateUtc { get; set; }
}

public enum BillingStatus
{
    /// <summary>
    /// Pending is 0, so it is the status of a record whose status is not set.
    /// </summary>
    Pending = 0,
    Successful = 1,
    Failed = 2
}
