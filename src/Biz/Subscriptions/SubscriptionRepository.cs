using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Restme.MongoDb;
using SubscriptionStatusEnum = TorroZo.Common.Biz.Subscriptions.SubscriptionStatus;

namespace TorroZo.Data.Repositories.Biz.Subscriptions;

/// <summary>
/// Repository for managing subscription data with merchant-scoped multi-tenancy.
/// Handles subscription lifecycle, billing cycles, and customer subscriptions.
/// </summary>
public class SubscriptionRepository : DataRepository
{
    public SubscriptionRepository(Common.Global.OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Creates a new subscription in the database.
    /// </summary>
    /// <param name="subscription">The subscription to create</param>
    /// <returns>The created subscription with generated ID</returns>
    public async Task<Subscription> CreateAsync(Subscription subscription)
    {
        // Any incoming Id is always overwritten, so CreateAsync always inserts a new document and
        // cannot be used to re-save an existing one.
        subscription.Id = DbObjectId.NewId();
        subscription.CreatedOnUtc = DateTime.UtcNow;
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(subscription);
    }

    /// <summary>
    /// Saves (upserts) a subscription in the database.
    /// </summary>
    /// <param name="subscription">The subscription to save</param>
    /// <returns>The saved subscription</returns>
    private async Task<Subscription> SaveAsync(Subscription subscription)
    {
        // UpdateAsync can pass a subscription that was never created. It is given an Id here so
        // the upsert below inserts it instead of writing under the empty Id.
        if (subscription.Id == DbObjectId.Empty)
        {
            subscription.Id = DbObjectId.NewId();
        }

        // The true argument makes this an upsert. The whole document is replaced, so any field
        // left unset on the object overwrites what was stored.
        await DbCentre.Subscriptions.ReplaceAsync(subscription, true);
        return subscription;
    }

    /// <summary>
    /// Retrieves a subscription by its ID.
    /// </summary>
    /// <param name="subscriptionId">The subscription ID</param>
    /// <param name="merchantId">The merchant ID for multi-tenancy filtering</param>
    /// <returns>The subscription or null if not found</returns>
    public async Task<Subscription?> GetByIdAsync(DbObjectId subscriptionId, DbObjectId merchantId)
    {
        return await DbCentre.Subscriptions
            .Where(s => s.Id == subscriptionId && s.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Retrieves a subscription by subscription number (human-readable identifier).
    /// </summary>
    /// <param name="subscriptionNumber">The subscription number</param>
    /// <param name="merchantId">The merchant ID for multi-tenancy filtering</param>
    /// <returns>The subscription or null if not found</returns>
    public async Task<Subscription?> GetBySubscriptionNumberAsync(string subscriptionNumber, DbObjectId merchantId)
    {
        return await DbCentre.Subscriptions
            .Where(s => s.SubscriptionNumber == subscriptionNumber && s.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    
    /// <summary>
    /// Returns subscriptions across all merchants, since there is no OwnerMerchantId filter. Only
    /// Active, Trialing and PastDue rows are picked, so a PastDue row keeps coming back here until
    /// its status or NextBillingDateUtc changes. The results are ordered so that the most overdue
    /// come first.
    /// </summary>
    public async Task<List<Subscription>> GetSubscriptionsDueForBillingAsync(DateTime asOfDateUtc)
    {
        // Query for active, trialing or past-due subscriptions where next billing date is on or before the specified date
        return await DbCentre.Subscriptions
            .Where(s => 
                s.NextBillingDateUtc != null && 
                s.NextBillingDateUtc <= asOfDateUtc &&
                (s.Status == SubscriptionStatusEnum.Active || 
                 s.Status == SubscriptionStatusEnum.Trialing ||
                 s.Status == SubscriptionStatusEnum.PastDue))
            .OrderBy(s => s.NextBillingDateUtc)
            .ToListAsync();
    }
    /// <summary>
    /// Retrieves all subscriptions for a specific customer.
    /// </summary>
    /// <param name="customerId">The customer contact ID</param>
    /// <param name="merchantId">The merchant ID for multi-tenancy filtering</param>
    /// <returns>List of customer's subscriptions</returns>
    public async Task<List<Subscription>> GetByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        return await DbCentre.Subscriptions
            .Where(s => s.CustomerId == customerId && s.OwnerMerchantId == merchantId)
            .OrderByDescending(s => s.CreatedOnUtc)
            .ToListAsync();
    }

    
    /// <summary>
    /// Retrieves all subscriptions for a specific product.
    /// </summary>
    /// <param name="productId">The product ID</param>
    /// <param name="merchantId">The merchant ID for multi-tenancy filtering</param>
    /// <returns>List of subscriptions for the product</returns>
    public async Task<List<Subscription>> GetByProductIdAsync(DbObjectId productId, DbObjectId merchantId)
    {
        return await DbCentre.Subscriptions
            .Where(s => s.ProductId == productId && s.OwnerMerchantId == merchantId)
            .OrderByDescending(s => s.CreatedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Retrieves subscriptions by status for a merchant.
    /// </summary>
    /// <param name="status">The subscription status</param>
    /// <param name="merchantId">The merchant ID for multi-tenancy filtering</param>
    /// <param name="limit">Maximum number of results to return</param>
    /// <returns>List of subscriptions with the specified status</returns>
    public async Task<List<Subscription>> GetByStatusAsync(SubscriptionStatus status, DbObjectId merchantId, int limit = 100)
    {
        // Status is compared as an int on both sides, so the filter matches on the stored numeric
        // value. With the default limit of 100, a merchant with more rows in this status gets only
        // the 100 most recently updated ones.
        return await DbCentre.Subscriptions
            .Where(s => (int)s.Status == (int)status && s.OwnerMerchantId == merchantId)
            .OrderByDescending(s => s.UpdatedOnUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Retrieves subscriptions by status (overload without merchant filter for admin queries).
    /// </summary>
    /// <param name="status">The subscription status</param>
    /// <param name="limit">Maximum number of results to return</param>
    /// <returns>List of subscriptions with the specified status</returns>
    public async Task<List<Subscription>> GetByStatusAsync(SubscriptionStatus status, int limit = 1000)
    {
        // Has no merchant filter, so the results can mix rows from every merchant. The default
        // limit of 1000 keeps only the most recently updated matches.
        return await DbCentre.Subscriptions
            .Where(s => (int)s.Status == (int)status)
            .OrderByDescending(s => s.UpdatedOnUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Retrieves trial subscriptions that are expiring within a specified date range.
    /// </summary>
    /// <param name="fromUtc">Start of the date range (UTC)</param>
    /// <param name="toUtc">End of the date range (UTC)</param>
    /// <returns>List of trial subscriptions expiring within the range</returns>
    public async Task<List<Subscription>> GetExpiringTrialsAsync(DateTime fromUtc, DateTime toUtc)
    {
        // Both ends of the range are inclusive, so a trial ending exactly at fromUtc or at toUtc
        // is returned. There is no merchant filter. If fromUtc is later than toUtc, the list comes
        // back empty.
        return await DbCentre.Subscriptions
            .Where(s => (int)s.Status == (int)SubscriptionStatus.Trialing &&
                        s.TrialEndUtc != null &&
                        s.TrialEndUtc >= fromUtc &&
                        s.TrialEndUtc <= toUtc)
            .OrderBy(s => s.TrialEndUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Retrieves trial subscriptions that expire between now and the given number of days from now (UTC).
    /// </summary>
    /// <param name="warningDays">Number of days ahead to check for expiring trials</param>
    /// <returns>List of expiring trial subscriptions</returns>
    public async Task<List<Subscription>> GetExpiringTrialsAsync(int warningDays)
    {
        // The window starts at the current time, so trials that have already ended are left out.
        // For example, with warningDays = 3 at 10:00 on day 1, trials ending from that moment
        // through 10:00 on day 4 are returned. A negative warningDays puts futureDate before now
        // and yields an empty list.
        var now = DateTime.UtcNow;
        var futureDate = now.AddDays(warningDays);
        return await DbCentre.Subscriptions
            .Where(s => (int)s.Status == (int)SubscriptionStatus.Trialing &&
                        s.TrialEndUtc != null &&
                        s.TrialEndUtc >= now &&
                        s.TrialEndUtc <= futureDate)
            .OrderBy(s => s.TrialEndUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Updates an existing subscription.
    /// </summary>
    /// <param name="subscription">The subscription to update</param>
    /// <returns>The updated subscription</returns>
    public async Task<Subscription> UpdateAsync(Subscription subscription)
    {
        // Only UpdatedOnUtc is refreshed. CreatedOnUtc and OwnerMerchantId are written exactly as
        // the caller supplies them.
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(subscription);
    }

    /// <summary>
    /// Deletes a subscription (soft delete recommended via status=Cancelled instead).
    /// </summary>
    /// <param name="subscriptionId">The subscription ID</param>
    /// <param name="merchantId">The merchant ID for multi-tenancy filtering</param>
    /// <returns>True if deleted, false if not found</returns>
    public async Task<bool> DeleteAsync(DbObjectId subscriptionId, DbObjectId merchantId)
    {
        // Checking first means a missing Id, or one owned by another merchant, returns false
        // without issuing a delete.
        var subscription = await GetByIdAsync(subscriptionId, merchantId);
        if (subscription == null)
            return false;

        // The merchant filter is repeated on the delete itself, so it cannot remove a row owned by
        // a different merchant.
        var result = await DbCentre.Subscriptions
            .Where(s => s.Id == subscriptionId && s.OwnerMerchantId == merchantId)
            .DeleteAsync();

        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Gets count of active subscriptions for a merchant.
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>Count of active subscriptions</returns>
    public async Task<long> CountActiveSubscriptionsAsync(DbObjectId merchantId)
    {
        // Trialing subscriptions are counted as active here. GetStatisticsAsync, by contrast,
        // reports them in a separate figure.
        return await DbCentre.Subscriptions
            .Where(s => s.OwnerMerchantId == merchantId && 
                       (s.Status == SubscriptionStatusEnum.Active || 
                        s.Status == SubscriptionStatusEnum.Trialing))
            .CountAsync();
    }

    /// <summary>
    /// Gets subscription statistics for a merchant.
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>Subscription statistics</returns>
    public async Task<SubscriptionStatistics> GetStatisticsAsync(DbObjectId merchantId)
    {
        // Loads every subscription for the merchant into memory and counts in-process, so the cost
        // grows with the merchant's total number of rows.
        var allSubscriptions = await DbCentre.Subscriptions
            .Where(s => s.OwnerMerchantId == merchantId)
            .ToListAsync();

        // The status counts only cover Active, Trialing, PastDue and Cancelled, so they need not
        // add up to TotalSubscriptions.
        return new SubscriptionStatistics
        {
            TotalSubscriptions = allSubscriptions.Count,
            ActiveSubscriptions = allSubscriptions.Count(s => s.Status == SubscriptionStatusEnum.Active),
            TrialingSubscriptions = allSubscriptions.Count(s => s.Status == SubscriptionStatusEnum.Trialing),
            PastDueSubscriptions = allSubscriptions.Count(s => s.Status == SubscriptionStatusEnum.PastDue),
            CancelledSubscriptions = allSubscriptions.Count(s => s.Status == SubscriptionStatusEnum.Cancelled),
            TotalMonthlyRecurringRevenue = allSubscriptions
                .Where(s => s.Status == SubscriptionStatusEnum.Active &&
                           s.BillingPeriod == BillingCyclePeriod.Monthly)
                .Sum(s => s.RecurringAmount)
        };
    }

    /// <summary>
    /// Queries subscriptions with filters and pagination.
    /// </summary>
    /// <param name="merchantId">The merchant ID for multi-tenancy filtering</param>
    /// <param name="customerId">Optional customer ID filter</param>
    /// <param name="productId">Optional product ID filter</param>
    /// <param name="status">Optional subscription status filter</param>
    /// <param name="page">Starting page (1-based)</param>
    /// <param name="pageSize">Items per page</param>
    /// <returns>Tuple of (subscriptions list, total count)</returns>
    public async Task<(List<Subscription> Subscriptions, long TotalCount)> QuerySubscriptionsAsync(
        DbObjectId merchantId,
        DbObjectId? customerId = null,
        DbObjectId? productId = null,
        SubscriptionStatus? status = null,
        int page = 1,
        int pageSize = 50)
    {
        var query = DbCentre.Subscriptions.Where(s => s.OwnerMerchantId == merchantId);

        // A null or empty customer or product Id means no filter, so passing an empty Id lists all
        // matches rather than none.
        if (customerId != null && !customerId.Value.IsNullOrEmpty())
        {
            query = query.Where(s => s.CustomerId == customerId.Value);
        }

        if (productId != null && !productId.Value.IsNullOrEmpty())
        {
            query = query.Where(s => s.ProductId == productId.Value);
        }

        if (status.HasValue)
        {
            query = query.Where(s => (int)s.Status == (int)status.Value);
        }

        // The total is counted before Skip and Take are applied, so it reflects every match and
        // not just the returned page.
        var totalCount = await query.CountAsync();

        // Page is 1-based. For example, page 3 with pageSize 50 skips 100 rows and returns rows
        // 101 to 150. A page of 0 or less gives a negative skip.
        var subscriptions = await query
            .OrderByDescending(s => s.CreatedOnUtc)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return (subscriptions, totalCount);
    }
}
