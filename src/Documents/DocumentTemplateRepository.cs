using MongoDB.Driver;
using TorroZo.Common.Documents;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Documents;

/// <summary>
/// Repository for managing document templates with instance-based MongoDB connection.
/// </summary>
public class DocumentTemplateRepository : DataRepository
{
    public DocumentTemplateRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<DocumentTemplate> CreateAsync(DocumentTemplate template)
    {
        template.Id = DbObjectId.NewId();
        template.CreatedOnUtc = DateTime.UtcNow;
        template.UpdatedOnUtc = DateTime.UtcNow;

        return await SaveAsync(template);
    }

    /// <summary>
    /// Shared write path for create and update; an empty id gets a fresh one so a
    /// template built without CreateAsync still saves as a new document.
    /// </summary>
    private async Task<DocumentTemplate> SaveAsync(DocumentTemplate template)
    {
        if (template.Id == DbObjectId.Empty)
        {
            template.Id = DbObjectId.NewId();
        }

        // The true flag makes this an upsert: a template whose id is not yet stored is inserted,
        // otherwise the stored copy is replaced whole.
        await DbCentre.DocumentTemplates.ReplaceAsync(template, true);
        return template;
    }

    public async Task<DocumentTemplate> GetByIdAsync(DbObjectId templateId)
    {
        return await DbCentre.DocumentTemplates
            .Where(t => t.Id == templateId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// With a merchant id, either that merchant's template or a system one (null owner) may come
    /// back; which one wins when both share the name is not ordered here.
    /// </summary>
    public async Task<DocumentTemplate> GetByNameAsync(string name, DbObjectId? merchantId = null)
    {
        var query = DbCentre.DocumentTemplates.Where(t => t.Name == name);

        if (merchantId.HasValue)
        {
            query = query.Where(t => t.OwnerMerchantId == merchantId.Value ||
                                    t.OwnerMerchantId == null); // Include system templates
        }
        else
        {
            query = query.Where(t => t.OwnerMerchantId == null); // Only system templates
        }

        return await query.FirstOrDefaultAsync();
    }

    public async Task<List<DocumentTemplate>> GetByDocumentTypeAsync(PdfDocumentType documentType,
        DbObjectId? merchantId = null)
    {
        var query = DbCentre.DocumentTemplates
            .Where(t => t.DocumentType == documentType && t.Status == EntityStatus.Active);

        if (merchantId.HasValue)
        {
            query = query.Where(t => t.OwnerMerchantId == merchantId.Value ||
                                    t.OwnerMerchantId == null); // Include system templates
        }
        else
        {
            query = query.Where(t => t.OwnerMerchantId == null); // Only system templates
        }

        // Sorting by the flag descending puts true before false, so system templates lead and the
        // newest updates follow within each group.
        return await query
            .OrderByDescending(t => t.IsSystemTemplate) // System templates first
            .ThenByDescending(t => t.UpdatedOnUtc)
            .ToListAsync();
    }

    public async Task<List<DocumentTemplate>> GetSystemTemplatesAsync()
    {
        return await DbCentre.DocumentTemplates
            .Where(t => t.IsSystemTemplate && t.Status == EntityStatus.Active)
            .OrderBy(t => t.DocumentType)
            .ThenBy(t => t.Name)
            .ToListAsync();
    }

    public async Task<List<DocumentTemplate>> GetByMerchantIdAsync(DbObjectId merchantId)
    {
        return await DbCentre.DocumentTemplates
            .Where(t => t.OwnerMerchantId == merchantId)
            .OrderByDescending(t => t.UpdatedOnUtc)
            .ToListAsync();
    }

    public async Task<DocumentTemplate> UpdateAsync(DocumentTemplate template)
    {
        template.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(template);
    }

    /// <summary>
    /// Returns false for a missing id and for any system template, so shared templates are never
    /// removed through this method.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId templateId)
    {
        var template = await GetByIdAsync(templateId);
        if (template == null || template.IsSystemTemplate)
            return false; // Cannot delete system templates

        var result = await DbCentre.DocumentTemplates.Where(t => t.Id == templateId).DeleteAsync();
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Increments the count in one atomic update, so concurrent calls on the same template each
    /// count and no other field is written back.
    /// </summary>
    public async Task IncrementUsageAsync(DbObjectId templateId)
    {
        await DbCentre.GetCollection<DocumentTemplate>().UpdateOneAsync(
            Builders<DocumentTemplate>.Filter.Eq(t => t.Id, templateId),
            Builders<DocumentTemplate>.Update.Inc(t => t.UsageCount, 1).Set(t => t.LastUsedUtc, DateTime.UtcNow));
    }
}
