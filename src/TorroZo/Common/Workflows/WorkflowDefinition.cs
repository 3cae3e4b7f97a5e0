namespace TorroZo.Common.Workflows;

/// <summary>A merchant's workflow for one entity type, started by a trigger (and event).</summary>
public class WorkflowDefinition : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public bool IsActive { get; set; }
    public WorkflowEntityType EntityType { get; set; }
    public WorkflowTriggerType TriggerType { get; set; }
    public string? TriggerEvent { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public class WorkflowDefinitionCollection : EntityCollection<WorkflowDefinition>
{
}

/// <summary>The kind of entity a workflow runs on.</summary>
public enum WorkflowEntityType
{
    SalesOrder = 1,
    Customer = 2
}

public enum WorkflowTriggerType
{
    Manual = 1,
    Event = 2
}
