/*
 * Reads and writes workflow instance records through DbCentre.WorkflowInstances, and every read is
 * filtered to the owning merchant. The lookups by id, entity, definition and status each build one
 * filter and fetch it. SearchAsync adds optional filters on top of the merchant filter, sorts with
 * the most recently started first and fetches one page. Insert and update set UTC timestamps on
 * the object and then pass the whole object to ReplaceAsync, while delete filters on the id alone.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Global;
using TorroZo.Common.Workflows;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Workflows;

/// <summary>
/// Data repository for workflow instance persistence operations.
/// </summary>
public class WorkflowInstanceRepository : DataRepository
{
    public WorkflowInstanceRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Gets a workflow instance by ID.
    /// </summary>
    public async Task<WorkflowInstance?> GetByIdAsync(DbObjectId instanceId, DbObjectId merchantId)
    {
        // A record is matched only when both the id and the owning merchant match, so an id that
        // belongs to another merchant is not returned.
        return await DbCentre.WorkflowInstances
            .Where(w => w.Id == instanceId && w.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// Gets workflow instances for a specific entity.
    /// </summary>
    public async Task<List<WorkflowInstance>> GetByEntityAsync(WorkflowEntityType entityType, DbObjectId entityId,
        DbObjectId merchantId)
    {
        var result = await DbCentre.WorkflowInstances
            .Where(w => w.OwnerMerchantId == merchantId && w.EntityType == entityType && w.EntityId == entityId)
            .FetchAsync<WorkflowInstance, WorkflowInstanceCollection>(false);

        // A null fetch result becomes an empty list, so callers can iterate over it without a null
        // check.
        return result?.ToList() ?? new List<WorkflowInstance>();
    }

    /// <summary>
    /// Gets all workflow instances for a workflow definition.
    /// </summary>
    public async Task<List<WorkflowInstance>> GetByDefinitionAsync(DbObjectId workflowDefinitionId,
        DbObjectId merchantId)
    {
        var result = await DbCentre.WorkflowInstances
            .Where(w => w.OwnerMerchantId == merchantId && w.WorkflowDefinitionId == workflowDefinitionId)
            .FetchAsync<WorkflowInstance, WorkflowInstanceCollection>(false);

        return result?.ToList() ?? new List<WorkflowInstance>();
    }

    /// <summary>
    /// Gets all workflow instances with the given status for a merchant.
    /// </summary>
    public async Task<List<WorkflowInstance>> GetByStatusAsync(DbObjectId merchantId, WorkflowInstanceStatus status)
    {
        var result = await DbCentre.WorkflowInstances
            .Where(w => w.OwnerMerchantId == merchantId && w.Status == status)
            .FetchAsync<WorkflowInstance, WorkflowInstanceCollection>(false);

        return result?.ToList() ?? new List<WorkflowInstance>();
    }

    /// <summary>
    /// Searches for workflow instances based on query parameters.
    /// </summary>
    public async Task<WorkflowInstanceCollection> SearchAsync(WorkflowInstanceQuery query)
    {
        // The merchant filter is always applied. Each criterion below is added only when its query
        // field is set, so unset fields never narrow the result.
        var mongoQuery = DbCentre.WorkflowInstances
            .Where(w => w.OwnerMerchantId == query.MerchantId);

        if (query.EntityType.HasValue)
        {
            mongoQuery = mongoQuery.Where(w => w.EntityType == query.EntityType.Value);
        }

        // IsNotNullOrEmpty skips both null and empty ids, so an empty id does not turn into a
        // filter on an empty value.
        if (query.EntityId.IsNotNullOrEmpty())
        {
            mongoQuery = mongoQuery.Where(w => w.EntityId == query.EntityId);
        }

        if (query.WorkflowDefinitionId.IsNotNullOrEmpty())
        {
            mongoQuery = mongoQuery.Where(w => w.WorkflowDefinitionId == query.WorkflowDefinitionId);
        }

        if (query.Status.HasValue)
        {
            mongoQuery = mongoQuery.Where(w => w.Status == query.Status.Value);
        }

        if (!string.IsNullOrEmpty(query.CurrentStateId))
        {
            mongoQuery = mongoQuery.Where(w => w.CurrentStateId == query.CurrentStateId);
        }

        // Both date bounds are inclusive. If From is later than To, no record can match.
        if (query.StartedOnUtcFrom.HasValue)
        {
            mongoQuery = mongoQuery.Where(w => w.StartedOnUtc >= query.StartedOnUtcFrom.Value);
        }

        if (query.StartedOnUtcTo.HasValue)
        {
            mongoQuery = mongoQuery.Where(w => w.StartedOnUtc <= query.StartedOnUtcTo.Value);
        }

        // Sorting happens before paging, so page 0 holds the newest instances and later pages
        // continue the same order.
        mongoQuery = mongoQuery.OrderByDescending(w => w.StartedOnUtc);

        // If ExpectTotalCount is null, it is treated as false.
        return await mongoQuery.FetchAsync<WorkflowInstance, WorkflowInstanceCollection>(
            query.PageIndex,
            query.PageSize,
            query.ExpectTotalCount ?? false);
    }

    /// <summary>
    /// Inserts a new workflow instance.
    /// </summary>
    public async Task<WorkflowInstance> InsertAsync(WorkflowInstance instance)
    {
        // An id the caller supplies is kept. A new id is generated only when the id is empty.
        if (instance.Id == DbObjectId.Empty)
        {
            instance.Id = DbObjectId.NewId();
        }

        // Both timestamps overwrite any values the caller set. They come from two separate UtcNow
        // reads, so they can differ slightly.
        instance.CreatedOnUtc = DateTime.UtcNow;
        instance.UpdatedOnUtc = DateTime.UtcNow;

        // True is passed here, while UpdateAsync passes false for the same argument.
        await DbCentre.WorkflowInstances.ReplaceAsync(instance, true);
        return instance;
    }

    /// <summary>
    /// Updates an existing workflow instance.
    /// </summary>
    public async Task<WorkflowInstance> UpdateAsync(WorkflowInstance instance)
    {
        // Only UpdatedOnUtc is refreshed. CreatedOnUtc keeps whatever value the object already
        // holds.
        instance.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.WorkflowInstances.ReplaceAsync(instance, false);
        return instance;
    }

    /// <summary>
    /// Deletes a workflow instance.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId instanceId)
    {
        var result = await DbCentre.WorkflowInstances
            .Where(w => w.Id == instanceId)
            .DeleteAsync();

        // Returns true when at least one document was removed, and false when no record had this
        // id.
        return result.DeletedCount > 0;
    }
}
