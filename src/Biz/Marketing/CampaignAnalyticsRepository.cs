/*
 * Reads and writes campaign analytics records, filtering every read by the owning merchant. Writes
 * go through one upsert that stamps the id and timestamps before replacing the stored document.
 */
using TorroZo.Common.Biz.Marketing;
using TorroZo.Common.Global;
using TorroZo.Common.System;
using TorroZo.Restme.MongoDb;
using TorroZo.Data.Repositories;

namespace TorroZo.Data.Repositories.Biz.Marketing;

public class CampaignAnalyticsRepository : DataRepository
{
    public CampaignAnalyticsRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<CampaignAnalytics?> GetByCampaignIdAsync(DbObjectId campaignId, DbObjectId merchantId)
    {
        return await DbCentre.CampaignAnalytics
            .Where(a => a.CampaignId == campaignId && a.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    public async Task<List<CampaignAnalytics>> GetByCampaignIdsAsync(List<DbObjectId> campaignIds, DbObjectId merchantId)
    {
        // An empty id list matches no record, so the result is an empty list rather than all of
        // the merchant's records.
        return await DbCentre.CampaignAnalytics
            .Where(a => campaignIds.Contains(a.CampaignId) && a.OwnerMerchantId == merchantId)
            .ToListAsync();
    }

    public async Task<List<CampaignAnalytics>> GetByMerchantAsync(DbObjectId merchantId, DateTime? startDate = null, DateTime? endDate = null)
    {
        var query = DbCentre.CampaignAnalytics
            .Where(a => a.OwnerMerchantId == merchantId);

        if (startDate.HasValue)
        {
            // Together the two filters keep only periods that lie fully inside the range, so a
            // period that crosses either bound is excluded.
            query = query.Where(a => a.PeriodStartUtc >= startDate.Value);
        }

        if (endDate.HasValue)
        {
            query = query.Where(a => a.PeriodEndUtc <= endDate.Value);
        }

        return await query.ToListAsync();
    }

    public async Task<CampaignAnalytics> UpsertAsync(CampaignAnalytics analytics)
    {
        // An empty id marks a new record, so only new records get an id and a creation time.
        if (analytics.Id == DbObjectId.Empty)
        {
            analytics.Id = DbObjectId.NewId();
            analytics.CreatedOnUtc = DateTime.UtcNow;
        }

        analytics.UpdatedOnUtc = DateTime.UtcNow;

        // With upsert set, a record that isn't stored yet is inserted, and the caller's object is
        // changed and returned.
        await DbCentre.CampaignAnalytics.ReplaceAsync(analytics, upsert: true);
        return analytics;
    }
}
