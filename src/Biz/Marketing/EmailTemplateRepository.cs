/*
 * Stores and queries email templates in the EmailTemplates collection reached through DbCentre.
 * Reads, deletes and usage updates match on both template id and OwnerMerchantId, so a template
 * owned by another merchant behaves as if it were missing. Create and update stamp timestamps and
 * user ids on the passed object, then write the whole document back. Listing adds optional filters
 * to one merchant-scoped query, counts the matches, then sorts and pages them.
 */
#nullable enable
using TorroZo.Common.Biz.Marketing;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Marketing;

/// <summary>
/// Repository for managing email templates
/// </summary>
public class EmailTemplateRepository
{
    private readonly DbCentre _dbCentre;

    public EmailTemplateRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// Create a new email template
    /// </summary>
    public async Task<EmailTemplate> CreateAsync(EmailTemplate template, DbObjectId userId)
    {
        // An empty Id marks a new template, which gets a fresh Id and creation time; a template
        // that already has an Id keeps its CreatedOnUtc, and the upsert below then overwrites or
        // inserts under that Id.
        if (template.Id == DbObjectId.Empty)
        {
            template.Id = DbObjectId.NewId();
            template.CreatedOnUtc = DateTime.UtcNow;
        }

        template.UpdatedOnUtc = DateTime.UtcNow;
        // CreatedByUserId is set on every call, including when a non-empty Id overwrites an
        // existing document.
        template.CreatedByUserId = userId;
        template.LastModifiedByUserId = userId;

        // With upsert: true the replace inserts the template when no stored document has its Id.
        await _dbCentre.EmailTemplates.ReplaceAsync(template, upsert: true);
        return template;
    }

    /// <summary>
    /// Get email template by ID
    /// </summary>
    public async Task<EmailTemplate?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        // A template owned by another merchant is not matched, the same as an unknown id.
        return await _dbCentre.EmailTemplates
            .Where(t => t.Id == id && t.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// Get all templates for a merchant with optional filters
    /// </summary>
    public async Task<(List<EmailTemplate> Templates, int TotalCount)> ListAsync(
        DbObjectId merchantId,
        EmailTemplateCategory? category = null,
        EmailTemplateStatus? status = null,
        string? searchTerm = null,
        List<string>? tags = null,
        int page = 1,
        int pageSize = 20,
        string sortBy = "created_desc")
    {
        // Each filter below is another Where on this merchant-scoped query, so all active filters
        // must hold together.
        var query = _dbCentre.EmailTemplates
            .Where(t => t.OwnerMerchantId == merchantId);

        // Apply filters
        if (category.HasValue)
            query = query.Where(t => (int)t.Category == (int)category.Value);
        
        if (status.HasValue)
            query = query.Where(t => (int)t.Status == (int)status.Value);
        
        // A term that is null, empty or only whitespace adds no search filter; otherwise it
        // matches a substring of Name, Subject or a non-null Notes.
        if (!string.IsNullOrWhiteSpace(searchTerm))
            query = query.Where(t => 
                t.Name.Contains(searchTerm) || 
                t.Subject.Contains(searchTerm) ||
                (t.Notes != null && t.Notes.Contains(searchTerm)));
        
        // A template matches when it has at least one of the given tags; a null or empty list adds
        // no tag filter.
        if (tags != null && tags.Count > 0)
            query = query.Where(t => t.Tags.Any(tag => tags.Contains(tag)));

        // Get total count before pagination
        var totalCount = (int)await query.CountAsync();

        // Apply sorting
        query = sortBy.ToLower() switch
        {
            "name_asc" => query.OrderBy(t => t.Name),
            "name_desc" => query.OrderByDescending(t => t.Name),
            "usage_desc" => query.OrderByDescending(t => t.UsageCount),
            "lastused_desc" => query.OrderByDescending(t => t.LastUsedUtc),
            "updated_desc" => query.OrderByDescending(t => t.UpdatedOnUtc),
            "created_asc" => query.OrderBy(t => t.CreatedOnUtc),
            _ => query.OrderByDescending(t => t.CreatedOnUtc)
        };

        // Apply pagination
        var templates = await query
            .Skip((page - 1) * pageSize)
            .Limit(pageSize)
            .FetchAsync();

        // TotalCount is taken before paging, so 45 matches with page 3 and pageSize 20 skip 40 and
        // return 5 templates with TotalCount 45; an unrecognised sortBy, in any letter case, falls
        // back to newest created first.
        return (templates, totalCount);
    }

    /// <summary>
    /// Update email template
    /// </summary>
    public async Task<EmailTemplate> UpdateAsync(EmailTemplate template, DbObjectId userId)
    {
        // The replace writes the whole object, so any field left unset on the passed template
        // overwrites the stored value.
        template.UpdatedOnUtc = DateTime.UtcNow;
        template.LastModifiedByUserId = userId;
        
        await _dbCentre.EmailTemplates.ReplaceAsync(template);
        return template;
    }

    /// <summary>
    /// Delete email template
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await _dbCentre.EmailTemplates
            .Where(t => t.Id == id && t.OwnerMerchantId == merchantId)
            .DeleteAsync();
        
        // False when nothing matched, whether the id is unknown or belongs to another merchant.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Increment usage counter
    /// </summary>
    public async Task IncrementUsageAsync(DbObjectId id, DbObjectId merchantId)
    {
        // One atomic increment, so concurrent calls each count and edits to other fields are kept.
        // A missing template, or one owned by another merchant, does nothing and raises no error.
        await _dbCentre.GetCollection<EmailTemplate>().UpdateOneAsync(
            t => t.Id == id && t.OwnerMerchantId == merchantId,
            Builders<EmailTemplate>.Update.Inc(t => t.UsageCount, 1).Set(t => t.LastUsedUtc, DateTime.UtcNow));
    }

    /// <summary>
    /// Get templates by category
    /// </summary>
    public async Task<List<EmailTemplate>> GetByCategoryAsync(
        DbObjectId merchantId, 
        EmailTemplateCategory category,
        EmailTemplateStatus? status = null)
    {
        var query = _dbCentre.EmailTemplates
            .Where(t => t.OwnerMerchantId == merchantId && (int)t.Category == (int)category);
        
        if (status.HasValue)
            query = query.Where(t => (int)t.Status == (int)status.Value);

        // No paging here: every matching template is returned, newest created first.
        return await query
            .OrderByDescending(t => t.CreatedOnUtc)
            .FetchAsync();
    }
}
