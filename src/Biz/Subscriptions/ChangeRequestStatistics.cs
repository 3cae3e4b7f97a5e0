namespace TorroZo.Data.Repositories.Biz.Subscriptions;

/// <summary>
/// Counts of a merchant's subscription change requests, by status and by kind.
/// </summary>
public class ChangeRequestStatistics
{
    public int TotalRequests { get; set; }
    public int PendingRequests { get; set; }
    public int CompletedRequests { get; set; }
    public int CancelledRequests { get; set; }
    public int FailedRequests { get; set; }
    public int TotalUpgrades { get; set; }
    public int TotalDowngrades { get; set; }
}
