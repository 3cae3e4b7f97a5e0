/*
 * Covers configuration sets: creation with nested entries, case-insensitive lookups, filtered
 * listings, soft delete and change-history trimming. Repository builds a new repository over the
 * same _core on each access. List assertions compare exact sequences, so they fix the sort order
 * each query must return.
 */
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Data.Repositories.Kortex.Configuration;

namespace TorroZo.Data.Repositories.Tests.Kortex;

public class ConfigurationRepositoryTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private ConfigurationRepository Repository => new(_core);

    private Task<ConfigurationSet> CreateAsync(string name, string environment, string application, string scope, params string[] tags) =>
        Repository.CreateConfigurationSetAsync(new ConfigurationSet
        {
            Name = name, Environment = environment, Application = application, Scope = scope, Tags = [.. tags]
        });

    [Fact]
    public async Task CreatedSetIsStoredWithLinkedEntries()
    {
        // The child entry is built without ids. Creation must assign ids to both entries, link the
        // child's ParentId to the root's new id, and leave the root's ParentId null.
        var child = new ConfigurationEntry();
        var root = new ConfigurationEntry { Children = [child] };
        var set = await Repository.CreateConfigurationSetAsync(new ConfigurationSet
        {
            Name = "Main", Environment = "Prod", Application = "Shop", Scope = "web", Entries = [root]
        });

        // The arguments differ in case from the stored Prod, Shop and web values, so this lookup
        // must match regardless of case.
        var stored = await Repository.GetConfigurationSetAsync("prod", "SHOP", "Web");
        Assert.Equal(set.Id, stored.Id);
        Assert.Equal(EntityStatus.Active, stored.Status);
        Assert.Null(stored.Entries.Single().ParentId);
        Assert.Equal(stored.Entries[0].Id, stored.Entries[0].Children.Single().ParentId);
        Assert.False(stored.Entries[0].Children[0].Id.IsEmpty);

        // set is the object returned by create, so it carries the stored Id and the update changes
        // that same set.
        set.Scope = "api";
        await Repository.UpdateConfigurationSetAsync(set);
        Assert.Equal("api", (await Repository.GetConfigurationSetByNameAsync("MAIN", "prod")).Scope);
        // A set with no Id passed to update still returns a stored set, which the one-argument
        // name lookup then finds in lower case.
        Assert.NotNull(await Repository.UpdateConfigurationSetAsync(new ConfigurationSet { Name = "New", Environment = "dev", Status = EntityStatus.Active }));
        Assert.NotNull(await Repository.GetConfigurationSetByNameAsync("new"));
    }

    [Fact]
    public async Task ActiveSetsAreListedByApplicationScopeAndTagsInOrder()
    {
        await CreateAsync("b", "prod", "shop", "web", "blue");
        await CreateAsync("a", "dev", "shop", "web", "green");
        await CreateAsync("c", "dev", "blog", "web", "blue", "red");
        await CreateAsync("d", "dev", "shop", "api");

        Assert.Equal(["d", "a", "b"], (await Repository.GetApplicationConfigurationsAsync("SHOP")).Select(s => s.Name));
        // Scope web in dev matches c and a, and excludes d (scope api) and b (environment prod).
        Assert.Equal(["c", "a"], (await Repository.GetConfigurationsByScopeAsync("web", "dev")).Select(s => s.Name));
        // A set matches if it has any of the given tags: c has red and blue, b has blue, while a
        // (green) and d (no tags) are left out.
        Assert.Equal(["c", "b"], (await Repository.GetConfigurationsByTagsAsync(["red", "blue"])).Select(s => s.Name));
        Assert.Equal(["c", "a", "d", "b"], (await Repository.GetAllConfigurationSetsAsync()).Select(s => s.Name));

        // After deleting a, the name lookup returns null and the full listing drops from four sets
        // to three, so deleted sets are excluded there too.
        await Repository.DeleteConfigurationSetAsync("a", "dev");
        Assert.Null(await Repository.GetConfigurationSetByNameAsync("a"));
        Assert.Equal(3, (await Repository.GetAllConfigurationSetsAsync()).Count);
    }

    [Fact]
    public async Task ChangeHistoryKeepsTheNewestHundred()
    {
        var set = await CreateAsync("main", "prod", "shop", "web");
        // 101 entries are added, one more than the limit. The stored history must hold 100,
        // ordered newest Timestamp first.
        for (var i = 0; i < 101; i++)
            await Repository.AddChangeLogAsync(set.Id, new ConfigurationChangeLog());

        var history = (await Repository.GetConfigurationSetByNameAsync("main")).ChangeHistory;
        Assert.Equal(100, history.Count);
        Assert.Equal(history.OrderByDescending(c => c.Timestamp).Select(c => c.Timestamp), history.Select(c => c.Timestamp));
    }
}
