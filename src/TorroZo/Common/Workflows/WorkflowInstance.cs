/*
 * Tracks a single run of a workflow for a merchant: which definition it runs, which entity it runs
 * on (EntityType plus EntityId), whether it is running or completed, and its current state id.
 * WorkflowInstanceQuery carries the filters used to read runs back.
 */
namespace TorroZo.Common.Workflows;

/// <summary>One run of a workflow definition on one entity.</summary>
public class WorkflowInstance : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public WorkflowEntityType EntityType { get; set; }
    public DbObjectId EntityId { get; set; }
    public DbObjectId WorkflowDefinitionId { get; set; }
    /// <summary>
    /// Status values start at 1, so an unset Status is 0, which names no member.
    /// </summary>
    public WorkflowInstanceStatus Status { get; set; }
    public string? CurrentStateId { get; set; }
    public DateTime StartedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public class WorkflowInstanceCollection : EntityCollection<WorkflowInstance>
{
}

public enum WorkflowInstanceStatus
{
    Running = 1,
    Completed = 2
}

public class WorkflowInstanceQuery : EntityQuery
{
    /// <summary>
    /// Unlike the other filters, MerchantId is not nullable, so a query always carries a value for
    /// it.
    /// </summary>
    public DbObjectId MerchantId { get; set; }
    public WorkflowEntityType? EntityType { get; set; }
    public DbObjectId? EntityId { get; set; }
    public DbObjectId? WorkflowDefinitionId { get; set; }
    public WorkflowInstanceStatus? Status { get; set; }
    public string? CurrentStateId { get; set; }
    public DateTime? StartedOnUtcFrom { get; set; }
    public DateTime? StartedOnUtcTo { get; set; }
}
