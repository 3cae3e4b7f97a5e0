/*
 * Stores, reads and deletes merchant-owned campaign documents through DbCentre.Campaigns. Every
 * lookup, search and delete filters on OwnerMerchantId, so callers only reach campaigns of the
 * merchant they pass. Writes go through SaveAsync, which assigns an id when none is set and stamps
 * timestamps; UpdateStatusAsync loads the campaign, changes its status, then saves it the same
 * way.
 */
using MongoDB.Driver;
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Common.Biz.Commerce;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Campaigns;

/// <summary>
/// Repository for managing campaigns
/// </summary>
public class CampaignRepository: DataRepository
{
    public CampaignRepository(OeCore oeCore) : base(oeCore) { }

    /// <summary>
    /// Create a new campaign
    /// </summary>
    public async Task<Campaign> CreateAsync(Campaign campaign, DbObjectId userId)
    {
        // The id is set here, so SaveAsync sees a non-empty id and keeps this id and CreatedOnUtc
        // instead of assigning new ones.
        campaign.Id = DbObjectId.NewId();
        campaign.CreatedOnUtc = DateTime.UtcNow;
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(campaign);
    }

    /// <summary>
    /// Get campaign by ID
    /// </summary>
    public async Task<Campaign?> GetByIdAsync(DbObjectId campaignId, DbObjectId merchantId)
        => await DbCentre.Campaigns
            .Where(c => c.Id == campaignId && c.OwnerMerchantId == merchantId)
            .FetchAsync();

    /// <summary>
    /// Common save method for campaigns
    /// </summary>
    private async Task<Campaign> SaveAsync(Campaign campaign)
    {
        // An empty id marks a campaign never stored; only then are a new id and CreatedOnUtc
        // assigned, so saving an existing campaign keeps its creation time.
        if (campaign.Id == DbObjectId.Empty)
        {
            campaign.Id = DbObjectId.NewId();
            campaign.CreatedOnUtc = DateTime.UtcNow;
        }
        // Stamped on every save, overwriting any value the caller set.
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.Campaigns.ReplaceAsync(campaign, true);
        // Returns the same instance that was passed in, now carrying its id and timestamps.
        return campaign;
    }

    /// <summary>
    /// Update campaign
    /// </summary>
    public async Task<Campaign> UpdateAsync(Campaign campaign, DbObjectId userId)
    {
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(campaign);
    }

    /// <summary>
    /// Delete campaign
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId campaignId, DbObjectId merchantId)
    {
        // Filtering on both id and merchant means a campaign owned by another merchant is left in
        // place and the method returns false, as it does for a missing id.
        var result = await DbCentre.Campaigns
            .Where(c => c.Id == campaignId && c.OwnerMerchantId == merchantId)
            .DeleteAsync();
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Search campaigns with filters
    /// </summary>
    public async Task<CampaignCollection> SearchAsync(
        DbObjectId merchantId,
        CampaignChannelType? channelType = null,
        CampaignExecutionStatus? status = null,
        List<string>? tags = null,
        int pageNumber = 1,
        int pageSize = 20)
    {
        // Each optional filter below adds another Where, so all given filters must hold together.
        var query = DbCentre.Campaigns
            .Where(c => c.OwnerMerchantId == merchantId);

        if (channelType.HasValue)
            query = query.Where(c => c.ChannelType == channelType.Value);

        if (status.HasValue)
            query = query.Where(c => c.Status == status.Value);

        // A null or empty list adds no filter; otherwise a campaign matches when it shares at
        // least one tag with the list, and campaigns with null Tags are excluded.
        if (tags?.Count > 0)
            query = query.Where(c => c.Tags != null && c.Tags.Any(t => tags.Contains(t)));

        // Newest first; pages are 1-based, so pageNumber 3 with pageSize 20 skips 40 and takes the
        // next 20.
        return await query
            .OrderByDescending(c => c.CreatedOnUtc)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .FetchAsync<Campaign, CampaignCollection>(true);
    }

    /// <summary>
    /// Update campaign status
    /// </summary>
    public async Task<Campaign?> UpdateStatusAsync(DbObjectId campaignId, DbObjectId merchantId, CampaignExecutionStatus newStatus, DbObjectId userId)
    {
        var campaign = await GetByIdAsync(campaignId, merchantId);
        // Null means no campaign with that id exists for this merchant, and nothing is written.
        if (campaign == null) return null;

        campaign.Status = newStatus;
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(campaign);
    }

    /// <summary>
    /// Get campaigns by segment ID
    /// </summary>
    public async Task<CampaignCollection> GetBySegmentIdAsync(DbObjectId segmentId, DbObjectId merchantId)
        => await DbCentre.Campaigns
            .Where(c => c.OwnerMerchantId == merchantId && c.SegmentIds != null && c.SegmentIds.Contains(segmentId))
            .FetchAsync<Campaign, CampaignCollection>();

    /// <summary>
    /// Get scheduled campaigns ready for execution
    /// </summary>
    public async Task<CampaignCollection> GetScheduledCampaignsAsync(DbObjectId merchantId, DateTime beforeDate)
        => await DbCentre.Campaigns
            .Where(c => c.OwnerMerchantId == merchantId && c.Status == CampaignExecutionStatus.Scheduled && c.ScheduledDate.HasValue && c.ScheduledDate.Value <= beforeDate)
            .FetchAsync<Campaign, CampaignCollection>();
}
