/*
 * Tests DataPopulationRepository's typed reads and updates by id, its queries by collection name
 * that return raw BSON documents, and that bad input gives null or empty results instead of
 * exceptions.
 */
using Microsoft.Extensions.Logging.Abstractions;
using MongoDB.Bson;
using TorroZo.Common.Biz.Customers;
using TorroZo.Common.Directory;
using TorroZo.Data.Repositories.Core.Accounts;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Data.Repositories.Tests.Framework;

namespace TorroZo.Data.Repositories.Tests.Restme;

public class DataPopulationRepositoryTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    /// <summary>
    /// Each access builds a new repository with a logger that discards output.
    /// </summary>
    private DataPopulationRepository Repository => new(_core, NullLogger<DataPopulationRepository>.Instance);

    [Fact]
    public async Task EntitiesAreReadUpdatedAndQueriedByCollectionName()
    {
        var items = new[] { new TestItem { Name = "a", SortOrder = 2 }, new TestItem { Name = "b", SortOrder = 1 } };
        await new DbCentre(_core).GetCollection<TestItem>().InsertManyAsync(items);

        var found = await Repository.GetEntityByIdAsync<TestItem>(items[0].Id.ToString());
        Assert.Equal("a", found!.Name);

        found.Name = "a2";
        Assert.True(await Repository.UpdateEntityAsync(found));
        var both = await Repository.GetEntitiesByIdsAsync<TestItem>([items[0].Id.ToString(), items[1].Id.ToString()]);
        Assert.Equal(["a2", "b"], both.Select(x => x.Name).Order());

        // The collection and field are named in lower case, and the returned document uses
        // camel-case element names such as sortOrder.
        var record = await Repository.FetchDenormalizedRecordAsync("testitem", "name", "b");
        Assert.Equal(1, record!["sortOrder"]);

        // The filter and sort are JSON strings and the limit is 1. Ascending sortOrder puts "b",
        // with sortOrder 1, first.
        var sorted = await Repository.ExecuteQueryAsync("testitem", "{ sortOrder: { $gte: 1 } }", "{ sortOrder: 1 }", 1);
        Assert.Equal("b", sorted.Single()["name"].AsString);

        // A generic entity is read from the collection DbCentre stored it in.
        var group = await new CustomerGroupRepository(_core).CreateAsync(new Tag<CustomerGroupData> { Name = "VIP" });
        Assert.Equal("VIP", (await Repository.GetEntityByIdAsync<Tag<CustomerGroupData>>(group.Id.ToString()))!.Name);
    }

    [Fact]
    public async Task FailuresComeBackEmptyInsteadOfThrowing()
    {
        // A malformed id, malformed JSON and an invalid id in a list each produce null or an empty
        // result.
        Assert.Null(await Repository.GetEntityByIdAsync<TestItem>("not-an-id"));
        Assert.Empty(await Repository.ExecuteQueryAsync("testitem", "{ broken json"));
        Assert.Empty(await Repository.GetEntitiesByIdsAsync<TestItem>(["bad"]));
    }
}
