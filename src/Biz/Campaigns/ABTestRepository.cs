/*
 * Persists AB test records in DbCentre.ABTests and reads them back. Lookups and deletes match on
 * both the record key and OwnerMerchantId. Create and update both stamp UpdatedOnUtc, then replace
 * the whole stored record.
 */
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Campaigns;

public class ABTestRepository : DataRepository
{
    public ABTestRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<ABTest> CreateAsync(ABTest abTest, DbObjectId userId)
    {
        // An empty id marks a new record, which gets a fresh id and creation time; a record with a
        // preset id keeps its existing CreatedOnUtc.
        if (abTest.Id == DbObjectId.Empty)
        {
            abTest.Id = DbObjectId.NewId();
            abTest.CreatedOnUtc = DateTime.UtcNow;
        }
        abTest.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.ABTests.ReplaceAsync(abTest, true);
        return abTest;
    }

    public async Task<ABTest> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => await DbCentre.ABTests.Where(a => a.Id == id && a.OwnerMerchantId == merchantId).FetchAsync();

    public async Task<ABTest> GetByCampaignIdAsync(DbObjectId campaignId, DbObjectId merchantId)
        => await DbCentre.ABTests.Where(a => a.CampaignId == campaignId && a.OwnerMerchantId == merchantId).FetchAsync();

    public async Task<ABTest> UpdateAsync(ABTest abTest)
    {
        abTest.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.ABTests.ReplaceAsync(abTest, true);
        return abTest;
    }

    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await DbCentre.ABTests.Where(a => a.Id == id && a.OwnerMerchantId == merchantId).DeleteAsync();
        // Returns false when no record matches both id and merchant, so a missing id and another
        // merchant's id look the same to callers.
        return result.DeletedCount > 0;
    }
}
