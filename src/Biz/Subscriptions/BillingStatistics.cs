/*
 * Holds billing transaction counts and revenue totals as plain settable properties, with no
 * validation.
 */
namespace TorroZo.Data.Repositories.Biz.Subscriptions;

/// <summary>
/// Statistics about billing transactions
/// </summary>
public class BillingStatistics
{
    public int TotalBillings { get; set; }
    public int SuccessfulBillings { get; set; }
    public int FailedBillings { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>
    /// Nothing here derives this from TotalRevenue or the counts; callers set it.
    /// </summary>
    public decimal AverageTransactionValue { get; set; }
}
