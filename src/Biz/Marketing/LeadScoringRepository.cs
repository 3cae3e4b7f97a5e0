/*
 * Stores lead scores, scoring rules and nurturing campaigns in the shared DbCentre collections,
 * with one group of methods for each collection. Reads and deletes match both the record's id (or
 * lead id) and its owning merchant, so a wrong merchant gives null or false. Create paths assign a
 * new id and creation time only when the id is empty, stamp the update time, then call
 * ReplaceAsync with true. Update paths only stamp the update time and pass false. List methods
 * count the filtered query, then return one ordered page together with that count.
 */
using TorroZo.Common.Biz.Marketing;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Marketing;

public class LeadScoringRepository
{
    private readonly DbCentre _db;

    public LeadScoringRepository(DbCentre dbCentre)
    {
        _db = dbCentre;
    }

    // ── Score operations ──

    public async Task<LeadScore?> GetLeadScoreAsync(DbObjectId leadId, DbObjectId merchantId)
    {
        // Matches on LeadId, not the score's own Id, together with the owning merchant.
        return await _db.LeadScores
            .Where(s => s.LeadId == leadId && s.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    public async Task<LeadScore> CreateOrUpdateLeadScoreAsync(LeadScore score)
    {
        // The update stamp is taken before the empty-id check, so a new score gets its creation
        // and update times from two separate UtcNow reads.
        score.UpdatedOnUtc = DateTime.UtcNow;
        // An empty id marks a score that has not been stored yet. A non-empty one is written back
        // under its existing id, and CreatedOnUtc stays as the caller supplied it.
        if (score.Id == DbObjectId.Empty)
        {
            score.Id = DbObjectId.NewId();
            score.CreatedOnUtc = DateTime.UtcNow;
        }
        await _db.LeadScores.ReplaceAsync(score, true);
        return score;
    }

    // ── Scoring rule operations ──

    public async Task<LeadScoringRule> CreateRuleAsync(LeadScoringRule rule)
    {
        // Uses the same empty-id rule as scores, so a rule that already has an id is written under
        // that id without a new creation time.
        if (rule.Id == DbObjectId.Empty)
        {
            rule.Id = DbObjectId.NewId();
            rule.CreatedOnUtc = DateTime.UtcNow;
        }
        rule.UpdatedOnUtc = DateTime.UtcNow;
        await _db.LeadScoringRules.ReplaceAsync(rule, true);
        return rule;
    }

    public async Task<LeadScoringRule?> GetRuleByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await _db.LeadScoringRules
            .Where(r => r.Id == id && r.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// The category and active filters are added only when supplied; null means that field is not
    /// filtered.
    /// </summary>
    public async Task<(List<LeadScoringRule> Rules, int TotalCount)> ListRulesAsync(
        DbObjectId merchantId, ScoreCategory? category = null, bool? isActive = null,
        int page = 1, int pageSize = 20)
    {
        var query = _db.LeadScoringRules.Where(r => r.OwnerMerchantId == merchantId);
        if (category.HasValue)
            query = query.Where(r => r.Category == category.Value);
        if (isActive.HasValue)
            query = query.Where(r => r.IsActive == isActive.Value);

        // The count runs before paging, so TotalCount covers every matching rule, not just the
        // returned page.
        var totalCount = (int)await query.CountAsync();
        var rules = await query
            .OrderBy(r => r.Priority)
            .Skip((page - 1) * pageSize)
            .Limit(pageSize)
            .FetchAsync();

        return (rules, totalCount);
    }

    public async Task<LeadScoringRule?> UpdateRuleAsync(LeadScoringRule rule)
    {
        rule.UpdatedOnUtc = DateTime.UtcNow;
        // No id or creation time is assigned here. The rule is written as given apart from
        // UpdatedOnUtc, passing false where creation passes true.
        await _db.LeadScoringRules.ReplaceAsync(rule, false);
        return rule;
    }

    public async Task<bool> DeleteRuleAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await _db.LeadScoringRules
            .Where(r => r.Id == id && r.OwnerMerchantId == merchantId)
            .DeleteAsync();
        // Returns false when nothing matched, including an id that belongs to another merchant.
        return result.DeletedCount > 0;
    }

    // ── Campaign operations ──

    public async Task<LeadNurturingCampaign> CreateCampaignAsync(LeadNurturingCampaign campaign)
    {
        if (campaign.Id == DbObjectId.Empty)
        {
            campaign.Id = DbObjectId.NewId();
            campaign.CreatedOnUtc = DateTime.UtcNow;
        }
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        await _db.LeadNurturingCampaigns.ReplaceAsync(campaign, true);
        return campaign;
    }

    public async Task<LeadNurturingCampaign?> GetCampaignByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await _db.LeadNurturingCampaigns
            .Where(c => c.Id == id && c.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    public async Task<(List<LeadNurturingCampaign> Campaigns, int TotalCount)> ListCampaignsAsync(
        DbObjectId merchantId, CampaignStatus? status = null,
        int page = 1, int pageSize = 20)
    {
        var query = _db.LeadNurturingCampaigns.Where(c => c.OwnerMerchantId == merchantId);
        if (status.HasValue)
            query = query.Where(c => c.Status == status.Value);

        var totalCount = (int)await query.CountAsync();
        // Newest campaigns come first; paging works as it does for rules.
        var campaigns = await query
            .OrderByDescending(c => c.CreatedOnUtc)
            .Skip((page - 1) * pageSize)
            .Limit(pageSize)
            .FetchAsync();

        return (campaigns, totalCount);
    }

    public async Task<LeadNurturingCampaign?> UpdateCampaignAsync(LeadNurturingCampaign campaign)
    {
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        // Works like UpdateRuleAsync: only UpdatedOnUtc changes before the write with false.
        await _db.LeadNurturingCampaigns.ReplaceAsync(campaign, false);
        return campaign;
    }

    public async Task<bool> DeleteCampaignAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await _db.LeadNurturingCampaigns
            .Where(c => c.Id == id && c.OwnerMerchantId == merchantId)
            .DeleteAsync();
        // Returns false when no campaign matched both the id and the merchant.
        return result.DeletedCount > 0;
    }
}
