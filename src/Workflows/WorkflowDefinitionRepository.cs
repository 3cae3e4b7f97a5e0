#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using TorroZo.Common.Global;
using TorroZo.Common.Workflows;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Workflows;

/// <summary>
/// Repository for CRUD operations on <see cref="WorkflowDefinition"/> documents.
/// </summary>
public class WorkflowDefinitionRepository : DataRepository
{
    public WorkflowDefinitionRepository(OeCore oeCore) : base(oeCore) { }

    /// <summary>
    /// Returns a single workflow definition by its ID.
    /// </summary>
    public async Task<WorkflowDefinition> GetByIdAsync(DbObjectId definitionId, DbObjectId merchantId)
    {
        // Matching on both id and merchant means an id owned by another merchant is not returned.
        return await DbCentre.WorkflowDefinitions
            .Where(w => w.Id == definitionId && w.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// Returns all workflow definitions belonging to a merchant.
    /// </summary>
    public async Task<List<WorkflowDefinition>> GetByMerchantIdAsync(DbObjectId merchantId)
    {
        var result = await DbCentre.WorkflowDefinitions
            .Where(w => w.OwnerMerchantId == merchantId)
            .FetchAsync<WorkflowDefinition, WorkflowDefinitionCollection>(throwIfNull: false);
        // An empty list replaces a null result, so callers never get null.
        return result?.ToList() ?? [];
    }

    /// <summary>
    /// Returns all ACTIVE workflow definitions for a merchant+entityType+triggerType+triggerEvent combination.
    /// </summary>
    public async Task<List<WorkflowDefinition>> GetActiveWorkflowsForTriggerAsync(
        DbObjectId merchantId,
        WorkflowEntityType entityType,
        WorkflowTriggerType triggerType,
        string triggerEvent)
    {
        var query = DbCentre.WorkflowDefinitions
            .Where(w => w.OwnerMerchantId == merchantId
                     && w.IsActive
                     && w.EntityType == entityType
                     && w.TriggerType == triggerType);

        // A null or empty triggerEvent adds no event filter, so every active definition for the
        // entity and trigger type matches, including ones that set an event.
        if (!string.IsNullOrEmpty(triggerEvent))
            query = query.Where(w => w.TriggerEvent == triggerEvent);

        var result = await query.FetchAsync<WorkflowDefinition, WorkflowDefinitionCollection>(throwIfNull: false);
        return result?.ToList() ?? [];
    }

    /// <summary>
    /// Inserts a new workflow definition. Assigns a new ObjectId if not already set.
    /// </summary>
    public async Task<WorkflowDefinition> InsertAsync(WorkflowDefinition definition)
    {
        // Keeps a caller-supplied id, so inserting with an id that already exists replaces that
        // document rather than failing, because of the upsert below.
        if (definition.Id == DbObjectId.Empty)
            definition.Id = DbObjectId.NewId();

        // Both stamps are set on every insert, so any CreatedOnUtc the caller passed is
        // overwritten.
        definition.CreatedOnUtc = DateTime.UtcNow;
        definition.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.WorkflowDefinitions.ReplaceAsync(definition, upsert: true);
        return definition;
    }

    /// <summary>
    /// Replaces an existing workflow definition.
    /// </summary>
    public async Task<WorkflowDefinition> UpdateAsync(WorkflowDefinition definition)
    {
        definition.UpdatedOnUtc = DateTime.UtcNow;
        // With upsert off, a definition whose id is not stored is not created.
        await DbCentre.WorkflowDefinitions.ReplaceAsync(definition, upsert: false);
        return definition;
    }

    /// <summary>
    /// Permanently deletes a workflow definition.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId definitionId)
    {
        // Unlike the reads, this matches on id alone and does not check the owning merchant.
        var result = await DbCentre.WorkflowDefinitions
            .Where(w => w.Id == definitionId)
            .DeleteAsync();
        return result.DeletedCount > 0;
    }
}
