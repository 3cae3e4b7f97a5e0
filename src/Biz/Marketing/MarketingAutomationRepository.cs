/*
 * Stores and queries one merchant's marketing automations through DbCentre.MarketingAutomations,
 * stamping creation and update times in UTC. Every read and the delete match on OwnerMerchantId,
 * so another merchant's record behaves as if absent, while CreateAsync and UpdateAsync write the
 * object as given. GetPagedAsync and GetCountAsync share one filter, so a caller can page the list
 * and show its total.
 */
using TorroZo.Common;
using TorroZo.Common.Biz.Marketing;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;
using MongoDB.Driver;

namespace TorroZo.Data.Repositories.Biz.Marketing;

public class MarketingAutomationRepository : DataRepository
{
    public MarketingAutomationRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Only an empty Id gets a new id and CreatedOnUtc; a caller-supplied Id keeps whatever
    /// CreatedOnUtc the object carries. The replace passes true, unlike UpdateAsync, which passes
    /// no flag.
    /// </summary>
    public async Task<MarketingAutomation> CreateAsync(MarketingAutomation automation, DbObjectId userId)
    {
        if (automation.Id == DbObjectId.Empty)
        {
            automation.Id = DbObjectId.NewId();
            automation.CreatedOnUtc = DateTime.UtcNow;
        }

        automation.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.MarketingAutomations.ReplaceAsync(automation,
            true);
        return automation;
    }

    /// <summary>
    /// Page is zero-based: page 2 with pageSize 20 skips 40 records and returns up to 20. A null
    /// status or type, and a null or empty tags array, leave that filter off. Enums are compared by
    /// their numeric values.
    /// </summary>
    public async Task<List<MarketingAutomation>> GetPagedAsync(
        DbObjectId merchantId,
        int page,
        int pageSize,
        AutomationStatus? status = null,
        AutomationType? automationType = null,
        string[]? tags = null)
    {
        return await DbCentre.MarketingAutomations.Where(a => a.Id == a.Id           &&
                                                              a.OwnerMerchantId == merchantId
                                                              &&
                                                              (status == null || (int)a.Status == (int)status)
                                                              &&
                                                              (automationType == null || (int)a.Type == (int)automationType)
                                                              &&
                                                              (tags == null || tags.Length == 0 || (a.Tags != null && a.Tags.Any(t => tags.Contains(t))))
            ).
            Skip(page * pageSize).Limit(pageSize).
            ToListAsync();
    }

    public async Task<long> GetCountAsync(DbObjectId merchantId,
        AutomationStatus? status = null,
        AutomationType? automationType = null,
        string[]? tags = null)
    {
        // Applies the same merchant, status, type and tag filters as GetPagedAsync, so the count
        // matches the paged results. A tagged automation matches when it has any of the tags.
        return await DbCentre.MarketingAutomations.Where(a => a.OwnerMerchantId == merchantId
                                                              &&
                                                              (status == null || (int)a.Status == (int)status)
                                                              &&
                                                              (automationType == null || (int)a.Type == (int)automationType)
                                                              &&
                                                              (tags == null || tags.Length == 0 || (a.Tags != null && a.Tags.Any(t => tags.Contains(t))))
            ).
            CountAsync();
    }

    /// <summary>
    /// Because the id and the merchant must both match, an id owned by another merchant gives the
    /// same result as one that does not exist.
    /// </summary>
    public async Task<MarketingAutomation?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await DbCentre.MarketingAutomations.Where(
            a => a.Id == id && a.OwnerMerchantId == merchantId).FetchAsync();
    }

    public async Task<MarketingAutomation?> UpdateAsync(MarketingAutomation automation)
    {
        // Only UpdatedOnUtc is refreshed; CreatedOnUtc is written as the caller holds it. Not an
        // upsert: an id that no longer exists gives null and writes nothing.
        automation.UpdatedOnUtc = DateTime.UtcNow;

        var result = await DbCentre.MarketingAutomations.ReplaceAsync(automation);
        // MatchedCount rather than a modified count decides success, so a found record counts even
        // when its stored content does not change.
        return result.MatchedCount > 0 ? automation : null;
    }

    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await DbCentre.MarketingAutomations.Where(
            a => a.Id == id && a.OwnerMerchantId == merchantId)
            .DeleteAsync();

        // False covers both a missing id and one owned by another merchant.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Not paged: every ACTIVE automation of the merchant is loaded into one list.
    /// </summary>
    public async Task<List<MarketingAutomation>> GetActiveAutomationsAsync(DbObjectId merchantId)
    {
        return await DbCentre.MarketingAutomations.Where(a => a.OwnerMerchantId == merchantId 
                                                              &&
            (int)a.Status == (int)AutomationStatus.ACTIVE)
            .ToListAsync();
    }
}
