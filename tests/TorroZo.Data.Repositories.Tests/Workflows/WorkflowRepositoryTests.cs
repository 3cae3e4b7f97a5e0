/*
 * Checks WorkflowDefinitionRepository and WorkflowInstanceRepository. A definition is found for a
 * trigger only when it is active, and instances started from it are looked up by entity,
 * definition and status within a merchant, then updated and deleted. Instance search is checked
 * with filters, paging and an optional total count.
 */
using TorroZo.Common.Workflows;
using TorroZo.Data.Repositories.Workflows;

namespace TorroZo.Data.Repositories.Tests.Workflows;

public class WorkflowRepositoryTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private static readonly DbObjectId Merchant = DbObjectId.NewId();

    [Fact]
    public async Task ActiveDefinitionIsFoundForItsTriggerAndStartedAsAnInstance()
    {
        var definitions = new WorkflowDefinitionRepository(_core);
        var approval = await definitions.InsertAsync(new WorkflowDefinition
        {
            OwnerMerchantId = Merchant, IsActive = true, EntityType = WorkflowEntityType.SalesOrder,
            TriggerType = WorkflowTriggerType.Event, TriggerEvent = "order.created"
        });
        // Same trigger but inactive, so the trigger lookup must skip it.
        await definitions.InsertAsync(new WorkflowDefinition
        {
            OwnerMerchantId = Merchant, IsActive = false, EntityType = WorkflowEntityType.SalesOrder,
            TriggerType = WorkflowTriggerType.Event, TriggerEvent = "order.created"
        });

        var triggered = await definitions.GetActiveWorkflowsForTriggerAsync(Merchant, WorkflowEntityType.SalesOrder, WorkflowTriggerType.Event, "order.created");
        Assert.Equal(approval.Id, triggered.Single().Id);
        // Another event name matches nothing.
        Assert.Empty(await definitions.GetActiveWorkflowsForTriggerAsync(Merchant, WorkflowEntityType.SalesOrder, WorkflowTriggerType.Event, "order.paid"));
        // Listing by merchant includes inactive definitions, so both are counted.
        Assert.Equal(2, (await definitions.GetByMerchantIdAsync(Merchant)).Count);
        // The id alone is not enough; another merchant gets null.
        Assert.Null(await definitions.GetByIdAsync(approval.Id, DbObjectId.NewId()));

        var instances = new WorkflowInstanceRepository(_core);
        var order = DbObjectId.NewId();
        var instance = await instances.InsertAsync(new WorkflowInstance
        {
            OwnerMerchantId = Merchant, WorkflowDefinitionId = approval.Id, EntityType = WorkflowEntityType.SalesOrder,
            EntityId = order, Status = WorkflowInstanceStatus.Running, CurrentStateId = "review", StartedOnUtc = DateTime.UtcNow
        });
        Assert.Equal("review", (await instances.GetByIdAsync(instance.Id, Merchant))!.CurrentStateId);
        Assert.Single(await instances.GetByEntityAsync(WorkflowEntityType.SalesOrder, order, Merchant));
        Assert.Single(await instances.GetByDefinitionAsync(approval.Id, Merchant));

        instance.Status = WorkflowInstanceStatus.Completed;
        instance.CurrentStateId = "done";
        await instances.UpdateAsync(instance);
        // The update is stored, so no Running instance is left.
        Assert.Empty(await instances.GetByStatusAsync(Merchant, WorkflowInstanceStatus.Running));
        // Deletes take only the id.
        Assert.True(await instances.DeleteAsync(instance.Id));
        Assert.True(await definitions.DeleteAsync(approval.Id));
    }

    [Fact]
    public async Task InstanceSearchFiltersPagesNewestFirstAndCounts()
    {
        var instances = new WorkflowInstanceRepository(_core);
        var definition = DbObjectId.NewId();
        var start = DateTime.UtcNow.AddHours(-1);
        // Five instances started one minute apart from start; s4 is Completed.
        for (var i = 0; i < 5; i++)
            await instances.InsertAsync(new WorkflowInstance
            {
                OwnerMerchantId = Merchant, WorkflowDefinitionId = definition, EntityType = WorkflowEntityType.Customer,
                EntityId = DbObjectId.NewId(), Status = i == 4 ? WorkflowInstanceStatus.Completed : WorkflowInstanceStatus.Running,
                CurrentStateId = "s" + i, StartedOnUtc = start.AddMinutes(i)
            });

        var page = await instances.SearchAsync(new WorkflowInstanceQuery
        {
            MerchantId = Merchant, WorkflowDefinitionId = definition, Status = WorkflowInstanceStatus.Running,
            StartedOnUtcFrom = start, PageIndex = 1, PageSize = 2, ExpectTotalCount = true
        });
        // The Running ones, s0 to s3, come newest first: s3, s2, s1, s0; PageIndex counts from
        // zero, so page 1 of size 2 is s1, s0.
        Assert.Equal(["s1", "s0"], page.Select(w => w.CurrentStateId));
        // With ExpectTotalCount the total counts all four matches, not just the page.
        // StartedOnUtcFrom = start keeps s0, which started exactly then, so the lower bound is
        // inclusive.
        Assert.Equal(4, page.TotalRecordsCount);

        // StartedOnUtcTo = start + 2 minutes still returns s2, which started exactly then, so the
        // upper bound is inclusive too.
        var one = await instances.SearchAsync(new WorkflowInstanceQuery { MerchantId = Merchant, CurrentStateId = "s2", StartedOnUtcTo = start.AddMinutes(2) });
        Assert.Equal("s2", one.Single().CurrentStateId);
        // An unknown merchant gives an empty result.
        Assert.Empty(await instances.SearchAsync(new WorkflowInstanceQuery { MerchantId = DbObjectId.NewId() }));
    }
}
