/*
 * Describes a customer's recurring subscription to a product: its status, billing period, amount,
 * next billing date and optional trial end.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Subscriptions;

/// <summary>A customer's recurring subscription to a product.</summary>
public class Subscription : MerchantOwnedEntity
{
    public string SubscriptionNumber { get; set; } = "";
    public DbObjectId CustomerId { get; set; }
    public DbObjectId ProductId { get; set; }
    public SubscriptionStatus Status { get; set; }
    public BillingCyclePeriod BillingPeriod { get; set; }
    public decimal RecurringAmount { get; set; }
    public DateTime? NextBillingDateUtc { get; set; }
    public DateTime? TrialEndUtc { get; set; }
}

public enum SubscriptionStatus
{
    /// <summary>
    /// Active is 0, so a subscription whose status is not set reads as Active.
    /// </summary>
    Active = 0,
    Trialing = 1,
    PastDue = 2,
    Cancelled = 3
}

public enum BillingCyclePeriod
{
    Weekly = 0,
    Monthly = 1,
    Yearly = 2
}
