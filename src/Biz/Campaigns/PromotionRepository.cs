/*
 * Stores and reads merchant promotions and their usage records in MongoDB, mixing LINQ queries on
 * DbCentre.Promotions and DbCentre.PromotionUsages with driver filter builders on GetCollection.
 * The promotion lookups, update and delete filter on OwnerMerchantId as well as the id, so one
 * merchant cannot read or change another's promotion; IncrementUsageAsync filters on id alone.
 * Codes are uppercased on create and update, and code queries compare the uppercased stored code,
 * so matching ignores case. RecordUsageAsync writes a usage record and then raises the promotion's
 * CurrentUses counter, and GetPromotionAnalyticsAsync totals those records in memory.
 */
#region

using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Restme.MongoDb;

#endregion

namespace TorroZo.Data.Repositories.Biz.Campaigns;

public class PromotionRepository : DataRepository
{
    public PromotionRepository(OeCore oeCore) : base(oeCore)
    {
    }
    
    #region Promotion Management

    /// <summary>
    /// Gets active promotions for a merchant
    /// </summary>
    public async Task<List<Promotion>> GetActivePromotionsAsync(DbObjectId merchantId, int limit = 50)
    {
        // The time is read once so the start and end checks use the same instant: a promotion
        // running from 1 to 31 inclusive stays in the results for every moment in between.
        var now = DateTime.UtcNow;
        // A null MaxUses means no limit. A promotion with MaxUses 10 and CurrentUses 10 is left
        // out. Results come highest priority first, and ties go to the one ending soonest.
        return await DbCentre.Promotions
            .Where(p => p.OwnerMerchantId == merchantId)
            .Where(p => p.IsActive == true)
            .Where(p => p.StartDate <= now)
            .Where(p => p.EndDate >= now)
            .Where(p => !p.MaxUses.HasValue || p.CurrentUses < p.MaxUses.Value)
            .OrderByDescending(p => p.Priority)
            .ThenBy(p => p.EndDate)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets all promotions for a merchant with pagination
    /// </summary>
    public async Task<(List<Promotion> Promotions, int TotalCount)> GetPromotionsByMerchantAsync(
        DbObjectId merchantId, 
        bool? isActive = null, 
        string category = null, 
        int page = 1, 
        int limit = 20)
    {
        var query = DbCentre.Promotions.Where(p => p.OwnerMerchantId == merchantId);

        // A null isActive skips this filter, so both active and inactive promotions are returned.
        if (isActive.HasValue)
            query = query.Where(p => p.IsActive == isActive.Value);

        if (!string.IsNullOrEmpty(category))
            query = query.Where(p => p.Category == category);

        // Ordering comes before paging so that Skip and Take walk one fixed sequence.
        query = query.OrderByDescending(p => p.Priority).ThenByDescending(p => p.CreatedAt);

        // The count runs on the filtered query before Skip and Take, so it gives the total across
        // all pages, not the size of this page.
        var totalCount = (int)await query.CountAsync();
        // Pages start at 1: page 3 with limit 20 skips 40 documents and returns up to 20.
        var promotions = await query.Skip((page - 1) * limit).Take(limit).ToListAsync();

        return (promotions, totalCount);
    }

    /// <summary>
    /// Gets a promotion by code
    /// </summary>
    public async Task<Promotion> GetPromotionByCodeAsync(string code, DbObjectId merchantId)
    {
        // Both sides are uppercased, so "summer10" matches a stored "Summer10" or "SUMMER10".
        var codeUpper = code.ToUpperInvariant();
        return await DbCentre.Promotions
            .Where(p => p.Code.ToUpper() == codeUpper && p.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets a promotion by ID
    /// </summary>
    public async Task<Promotion> GetPromotionByIdAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        // A promotion owned by another merchant comes back as null, the same result as one that
        // does not exist.
        return await DbCentre.Promotions
            .Where(p => p.Id == promotionId && p.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Creates a new promotion
    /// </summary>
    public async Task<Promotion> CreatePromotionAsync(Promotion promotion)
    {
        // Caller-supplied timestamps are overwritten, and the code is uppercased so that stored
        // codes share one case.
        promotion.CreatedAt = DateTime.UtcNow;
        promotion.UpdatedAt = DateTime.UtcNow;
        promotion.Code = promotion.Code.ToUpperInvariant();
        
        await DbCentre.GetCollection<Promotion>().InsertOneAsync(promotion);
        return promotion;
    }

    /// <summary>
    /// Updates an existing promotion
    /// </summary>
    public async Task<Promotion> UpdatePromotionAsync(Promotion promotion)
    {
        promotion.UpdatedAt = DateTime.UtcNow;
        promotion.Code = promotion.Code.ToUpperInvariant();
        
        var filter = Builders<Promotion>.Filter.And(
            Builders<Promotion>.Filter.Eq(p => p.Id, promotion.Id),
            Builders<Promotion>.Filter.Eq(p => p.OwnerMerchantId, promotion.OwnerMerchantId)
        );

        // The whole document is replaced, and the merchant is part of the filter, so a promotion
        // whose id belongs to another merchant is left unchanged and null is returned.
        var result = await DbCentre.GetCollection<Promotion>().ReplaceOneAsync(filter, promotion);
        return result.ModifiedCount > 0 ? promotion : null;
    }

    /// <summary>
    /// Deletes a promotion
    /// </summary>
    public async Task<bool> DeletePromotionAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        var filter = Builders<Promotion>.Filter.And(
            Builders<Promotion>.Filter.Eq(p => p.Id, promotionId),
            Builders<Promotion>.Filter.Eq(p => p.OwnerMerchantId, merchantId)
        );

        // Returns false when nothing matched, including when the promotion belongs to another
        // merchant.
        var result = await DbCentre.GetCollection<Promotion>().DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Increments usage count for a promotion
    /// </summary>
    public async Task<bool> IncrementUsageAsync(DbObjectId promotionId)
    {
        // The filter uses the id alone, with no merchant check. $inc is applied on the server, so
        // concurrent calls each add 1 instead of overwriting each other.
        var filter = Builders<Promotion>.Filter.Eq(p => p.Id, promotionId);
        var update = Builders<Promotion>.Update
            .Inc(p => p.CurrentUses, 1)
            .Set(p => p.UpdatedAt, DateTime.UtcNow);

        var result = await DbCentre.GetCollection<Promotion>().UpdateOneAsync(filter, update);
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Checks if promotion code exists for merchant
    /// </summary>
    public async Task<bool> IsCodeUniqueAsync(string code, DbObjectId merchantId, DbObjectId? excludePromotionId = null)
    {
        // Returns true when no matching promotion is found. Passing excludePromotionId lets a
        // promotion that is being edited keep its own code.
        var codeUpper = code.ToUpperInvariant();
        var query = DbCentre.Promotions
            .Where(p => p.Code.ToUpper() == codeUpper && p.OwnerMerchantId == merchantId);

        if (excludePromotionId.HasValue)
            query = query.Where(p => p.Id != excludePromotionId.Value);

        return await query.FirstOrDefaultAsync() == null;
    }

    #endregion

    #region Promotion Usage Tracking

    /// <summary>
    /// Records promotion usage
    /// </summary>
    public async Task<PromotionUsage> RecordUsageAsync(PromotionUsage usage)
    {
        // The usage record is inserted first and the promotion counter is raised after it, as two
        // separate writes. IncrementUsageAsync's boolean result is not checked here.
        usage.UsedAt = DateTime.UtcNow;
        await DbCentre.GetCollection<PromotionUsage>().InsertOneAsync(usage);
        
        // Also increment the promotion's usage count
        await IncrementUsageAsync(usage.PromotionId);
        
        return usage;
    }

    /// <summary>
    /// Gets usage count for a customer on a specific promotion
    /// </summary>
    public async Task<int> GetCustomerUsageCountAsync(DbObjectId promotionId, DbObjectId customerId)
    {
        // Counts every matching record, whereas HasCustomerUsedPromotionAsync below stops at the
        // first match.
        return (int)await DbCentre.PromotionUsages
            .Where(u => u.PromotionId == promotionId && u.CustomerId == customerId)
            .CountAsync();
    }

    /// <summary>
    /// Checks if customer has already used a promotion
    /// </summary>
    public async Task<bool> HasCustomerUsedPromotionAsync(DbObjectId promotionId, DbObjectId customerId)
    {
        var usage = await DbCentre.PromotionUsages
            .Where(u => u.PromotionId == promotionId && u.CustomerId == customerId)
            .FirstOrDefaultAsync();

        return usage != null;
    }

    /// <summary>
    /// Gets promotion analytics
    /// </summary>
    public async Task<PromotionAnalytics> GetPromotionAnalyticsAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        // Checks the merchant's ownership before usages are read. An ArgumentException is thrown
        // both for a missing promotion and for one owned by another merchant.
        var promotion = await GetPromotionByIdAsync(promotionId, merchantId);
        if (promotion == null)
            throw new ArgumentException("Promotion not found");

        // The usage query filters by promotion only and loads every record into memory for the
        // sums below.
        var usages = await DbCentre.PromotionUsages
            .Where(u => u.PromotionId == promotionId)
            .ToListAsync();

        // The averages below divide by the number of usage records summed here, not by the
        // promotion's CurrentUses counter, which can differ from it. Example: 3 usages totalling
        // 30 in discounts give an average of 10, whatever CurrentUses holds.
        var totalDiscount = usages.Sum(u => u.DiscountAmount);
        var totalOrderValue = usages.Sum(u => u.OrderTotal);
        // Counts customers, not uses: records for customers A, A and B give 2.
        var uniqueCustomers = usages.Select(u => u.CustomerId).Distinct().Count();

        // TotalUses comes from the stored counter, while the other totals come from the loaded
        // usage records. When there are no records, both averages are 0 instead of a division by
        // zero.
        return new PromotionAnalytics
        {
            PromotionId = promotionId.ToString(),
            Code = promotion.Code,
            Title = promotion.Title,
            TotalUses = promotion.CurrentUses,
            MaxUses = promotion.MaxUses,
            UniqueCustomers = uniqueCustomers,
            TotalDiscountGiven = totalDiscount,
            TotalOrderValue = totalOrderValue,
            AverageDiscountAmount = usages.Count > 0 ? totalDiscount / usages.Count : 0,
            AverageOrderValue = usages.Count > 0 ? totalOrderValue / usages.Count : 0
        };
    }

    #endregion
}
