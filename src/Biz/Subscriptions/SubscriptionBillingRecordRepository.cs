/*
 * Stores and queries subscription billing records in the SubscriptionBillingHistory collection.
 * CreateAsync and UpdateAsync set the timestamps and then pass the record to SaveAsync, which
 * writes it with ReplaceAsync. Most reads are filtered by the owning merchant; the period lookup
 * and the retry scan are not. Revenue and statistics are worked out in memory after all matching
 * records are loaded.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Common.Global;

namespace TorroZo.Data.Repositories.Biz.Subscriptions;

public class SubscriptionBillingRecordRepository : DataRepository
{
    public SubscriptionBillingRecordRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// A new Id is always assigned, even if the record already has one, so this cannot be used to
    /// update an existing record. The created and updated times come from two separate clock reads
    /// and can differ slightly.
    /// </summary>
    public async Task<SubscriptionBillingRecord> CreateAsync(SubscriptionBillingRecord record)
    {
        record.Id = DbObjectId.NewId();
        record.CreatedOnUtc = DateTime.UtcNow;
        record.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(record);
    }

    private async Task<SubscriptionBillingRecord> SaveAsync(SubscriptionBillingRecord record)
    {
        // Only UpdateAsync can reach this with an empty Id, because CreateAsync has already set
        // one; in that case the record gets a fresh Id.
        if (record.Id == DbObjectId.Empty)
        {
            record.Id = DbObjectId.NewId();
        }

        await DbCentre.SubscriptionBillingHistory.ReplaceAsync(record, true);
        return record;
    }

    public async Task<SubscriptionBillingRecord?> GetByIdAsync(
        DbObjectId recordId,
        DbObjectId merchantId)
    {
        return await DbCentre.SubscriptionBillingHistory
            .Where(r => r.Id == recordId && r.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    public async Task<List<SubscriptionBillingRecord>> GetBySubscriptionIdAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        return await DbCentre.SubscriptionBillingHistory
            .Where(r => r.SubscriptionId == subscriptionId && r.OwnerMerchantId == merchantId)
            .OrderByDescending(r => r.BillingDate)
            .ToListAsync();
    }

    /// <summary>
    /// Not filtered by merchant. Both period bounds must match exactly, so a bound that is off by
    /// any tick finds nothing. If duplicates exist, only the first is returned.
    /// </summary>
    public async Task<SubscriptionBillingRecord?> GetBySubscriptionAndPeriodAsync(
        DbObjectId subscriptionId,
        DateTime periodStartUtc,
        DateTime periodEndUtc)
    {
        return await DbCentre.SubscriptionBillingHistory
            .Where(r => r.SubscriptionId == subscriptionId &&
                       r.PeriodStartUtc == periodStartUtc &&
                       r.PeriodEndUtc == periodEndUtc)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Selects failed records with 0, 1 or 2 attempts whose retry time has come, oldest first. For
    /// example, with asOf at 10:00, a record with a retry time of 09:30 and 2 attempts is included,
    /// but one with 3 attempts is not.
    /// </summary>
    public async Task<List<SubscriptionBillingRecord>> GetFailedRecordsForRetryAsync(DateTime asOfDateUtc)
    {
        return await DbCentre.SubscriptionBillingHistory
            .Where(r => r.Status == BillingStatus.Failed &&
                       r.AttemptCount < 3 &&
                       r.NextRetryDateUtc != null &&
                       r.NextRetryDateUtc <= asOfDateUtc)
            .OrderBy(r => r.NextRetryDateUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Both date bounds are inclusive. The limit is applied after sorting newest first, so at most
    /// the latest `limit` records are returned.
    /// </summary>
    public async Task<List<SubscriptionBillingRecord>> GetByStatusAsync(
        BillingStatus status,
        DbObjectId merchantId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100)
    {
        var query = DbCentre.SubscriptionBillingHistory
            .Where(r => r.Status == status && r.OwnerMerchantId == merchantId);

        if (fromDate.HasValue)
            query = query.Where(r => r.BillingDate >= fromDate.Value);

        if (toDate.HasValue)
            query = query.Where(r => r.BillingDate <= toDate.Value);

        return await query.OrderByDescending(r => r.BillingDate).Take(limit).ToListAsync();
    }

    /// <summary>
    /// CreatedOnUtc is left unchanged; only the update time is refreshed.
    /// </summary>
    public async Task<SubscriptionBillingRecord> UpdateAsync(SubscriptionBillingRecord record)
    {
        record.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(record);
    }

    /// <summary>
    /// Loads every successful record in the inclusive range into memory and sums the amounts; no
    /// matches gives 0.
    /// </summary>
    public async Task<decimal> GetTotalRevenueAsync(
        DbObjectId merchantId,
        DateTime fromUtc,
        DateTime toUtc)
    {
        var records = await DbCentre.SubscriptionBillingHistory
            .Where(r => r.OwnerMerchantId == merchantId &&
                       r.Status == BillingStatus.Successful &&
                       r.BillingDate >= fromUtc &&
                       r.BillingDate <= toUtc)
            .ToListAsync();

        return records.Sum(r => r.Amount);
    }

    public async Task<BillingStatistics> GetStatisticsAsync(
        DbObjectId merchantId,
        DateTime fromUtc,
        DateTime toUtc)
    {
        var records = await DbCentre.SubscriptionBillingHistory
            .Where(r => r.OwnerMerchantId == merchantId &&
                       r.BillingDate >= fromUtc &&
                       r.BillingDate <= toUtc)
            .ToListAsync();

        // TotalBillings counts every status, so Successful plus Failed can be less than the total.
        // The average falls back to 0 when there are no successes, because Average throws on an
        // empty sequence. For example, successes of 10 and 30 plus one failure of 50 give a total
        // of 3, revenue of 40 and an average of 20.
        return new BillingStatistics
        {
            TotalBillings = records.Count,
            SuccessfulBillings = records.Count(r => r.Status == BillingStatus.Successful),
            FailedBillings = records.Count(r => r.Status == BillingStatus.Failed),
            TotalRevenue = records.Where(r => r.Status == BillingStatus.Successful).Sum(r => r.Amount),
            AverageTransactionValue = records.Where(r => r.Status == BillingStatus.Successful).Any()
                ? records.Where(r => r.Status == BillingStatus.Successful).Average(r => r.Amount)
                : 0
        };
    }
}
