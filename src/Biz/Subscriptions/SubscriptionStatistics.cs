/*
 * Carries subscription counts and a monthly recurring revenue total as plain settable properties,
 * with nothing here computing or checking them.
 */
namespace TorroZo.Data.Repositories.Biz.Subscriptions;

public class SubscriptionStatistics
{
    public int TotalSubscriptions { get; set; }
    public int ActiveSubscriptions { get; set; }
    public int TrialingSubscriptions { get; set; }
    public int PastDueSubscriptions { get; set; }
    public int CancelledSubscriptions { get; set; }
    public decimal TotalMonthlyRecurringRevenue { get; set; }
}
