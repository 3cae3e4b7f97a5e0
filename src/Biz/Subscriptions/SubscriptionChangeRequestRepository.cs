/*
 * Stores and queries subscription change requests in the SubscriptionChangeRequests collection
 * reached through DbCentre. The id lookup, both subscription lookups and the delete also match
 * OwnerMerchantId, while the two due-date queries run across all merchants. CreateAsync stamps a
 * new id and request time before writing, and UpdateAsync writes back a request that already
 * exists. GetStatisticsAsync loads one merchant's requests and counts them in memory.
 */
using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Subscriptions;

public class SubscriptionChangeRequestRepository : DataRepository
{
    public SubscriptionChangeRequestRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<SubscriptionChangeRequest> CreateAsync(SubscriptionChangeRequest changeRequest)
    {
        // Any id or request time the caller set is overwritten here.
        changeRequest.Id = DbObjectId.NewId();
        changeRequest.RequestedOnUtc = DateTime.UtcNow;
        await DbCentre.SubscriptionChangeRequests.ReplaceAsync(changeRequest, true);
        return changeRequest;
    }

    public async Task<SubscriptionChangeRequest> GetByIdAsync(DbObjectId changeRequestId, DbObjectId merchantId)
    {
        // Gives null when no request has this id for this merchant, so an id owned by another
        // merchant looks the same as a missing one.
        return await this.DbCentre.SubscriptionChangeRequests.Where(r =>
            r.Id == changeRequestId && r.OwnerMerchantId == merchantId).FirstOrDefaultAsync();
    }

    public async Task<List<SubscriptionChangeRequest>> GetBySubscriptionIdAsync(DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        // Sorted newest first by request time.
        return await this.DbCentre.SubscriptionChangeRequests.Where(r =>
                r.SubscriptionId == subscriptionId && r.OwnerMerchantId == merchantId)
            .OrderByDescending(r => r.RequestedOnUtc)
            .ToListAsync();
    }

    public async Task<List<SubscriptionChangeRequest>> GetPendingChangeRequestsDueAsync(DateTime asOfDateUtc)
    {
        // Pending requests with no scheduled date are never returned, and the earliest due come
        // first; with asOfDateUtc at 10:00, requests scheduled for 09:00 and 10:00 match but one
        // for 10:01 does not.
        return await this.DbCentre.SubscriptionChangeRequests
            .Where(r => r.Status == SubscriptionChangeStatus.Pending &&
                        r.ScheduledEffectiveDateUtc != null &&
                        r.ScheduledEffectiveDateUtc <= asOfDateUtc)
            .OrderBy(r => r.ScheduledEffectiveDateUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Get all pending change requests that are due for application (scheduled date <= now)
    /// </summary>
    public async Task<List<SubscriptionChangeRequest>> GetPendingChangesAsync()
    {
        // Same filter as GetPendingChangeRequestsDueAsync, with the current UTC time read once so
        // every comparison uses the same instant.
        var now = DateTime.UtcNow;
        return await this.DbCentre.SubscriptionChangeRequests
            .Where(r => r.Status == SubscriptionChangeStatus.Pending &&
                        r.ScheduledEffectiveDateUtc != null &&
                        r.ScheduledEffectiveDateUtc <= now)
            .OrderBy(r => r.ScheduledEffectiveDateUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Get all pending change requests for a subscription
    /// </summary>
    public async Task<List<SubscriptionChangeRequest>> GetPendingBySubscriptionIdAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        // Unlike the due-date queries, this also returns pending requests with no scheduled date
        // or a future one.
        return await this.DbCentre.SubscriptionChangeRequests
            .Where(r => r.SubscriptionId == subscriptionId &&
                        r.OwnerMerchantId == merchantId &&
                        (int)r.Status == (int)SubscriptionChangeStatus.Pending)
            .OrderBy(r => r.ScheduledEffectiveDateUtc)
            .ToListAsync();
    }

    public async Task<SubscriptionChangeRequest> UpdateAsync(SubscriptionChangeRequest changeRequest)
    {
        // Returns the same instance it was given, not a fresh read from the collection.
        await this.DbCentre.SubscriptionChangeRequests.ReplaceAsync(changeRequest, false);
        return changeRequest;
    }

    public async Task DeleteAsync(DbObjectId changeRequestId, DbObjectId merchantId)
    {
        // A request owned by another merchant is not deleted.
        await this.DbCentre.SubscriptionChangeRequests.Where(r =>
            r.Id == changeRequestId && r.OwnerMerchantId == merchantId).DeleteAsync();
    }

    public async Task<ChangeRequestStatistics> GetStatisticsAsync(DbObjectId merchantId)
    {
        // Whole documents are loaded and counted in memory, so the cost grows with the merchant's
        // full history.
        var requests = await DbCentre.SubscriptionChangeRequests
            .Where(r => r.OwnerMerchantId == merchantId)
            .ToListAsync();

        // Status and change-type counts are independent; e.g. a pending upgrade, a completed
        // downgrade and a cancelled upgrade give Total 3, Pending 1, Completed 1, Cancelled 1,
        // Failed 0, Upgrades 2, Downgrades 1.
        return new ChangeRequestStatistics()
        {
            TotalRequests = requests.Count,
            PendingRequests = requests.Count(r => r.Status == SubscriptionChangeStatus.Pending),
            CompletedRequests = requests.Count(r => r.Status == SubscriptionChangeStatus.Completed),
            CancelledRequests = requests.Count(r => r.Status == SubscriptionChangeStatus.Cancelled),
            FailedRequests = requests.Count(r => r.Status == SubscriptionChangeStatus.Failed),
            TotalUpgrades = requests.Count(r => r.ChangeType == SubscriptionChangeType.Upgrade),
            TotalDowngrades = requests.Count(r => r.ChangeType == SubscriptionChangeType.Downgrade)
        };
    }
}
