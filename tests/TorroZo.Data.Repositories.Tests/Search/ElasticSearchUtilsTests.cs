/*
 * Tests ElasticSearchUtils' cache writes and SQL lookups. A hit is read from the index. A miss
 * calls the refresh delegate and writes its result back, so the next lookup hits. Validation skips
 * rows until one passes. With no URI configured, the refresh delegate answers directly. The URI
 * lives on the static default core and the client is cached statically, so every change goes
 * through UseSearch.
 */
namespace TorroZo.Data.Repositories.Tests.Search;

public class CachedUser
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>ElasticSearchUtils against the Elasticsearch stand-in. One class: the tests share the default core's settings.</summary>
public class ElasticSearchUtilsTests
{
    /// <summary>
    /// The address comes from TORROZO_ELASTIC_URL if it is set and non-empty, otherwise from a
    /// local port returned by StandIn.Start; Lazy resolves it at most once per run.
    /// </summary>
    private static readonly Lazy<string> Url = new(() =>
        Environment.GetEnvironmentVariable("TORROZO_ELASTIC_URL") is { Length: > 0 } configured
            ? configured
            : $"http://127.0.0.1:{StandIn.Start("elasticsearch", "ELASTIC_PORT")}");

    private static void UseSearch(string uri)
    {
        OeCore.InstanceDefault.ElasticSearchUri = uri;
        // Clearing the cached client after changing the URI makes the next call build a client for
        // the new address.
        ElasticSearchUtils.ClearClient();
    }

    /// <summary>
    /// Records each refresh call's user id, which shows which lookups missed the index.
    /// </summary>
    private static Func<Task<CachedUser>> Refresh(CachedUser user, List<string> calls)
        => () => { calls.Add(user.Id); return Task.FromResult(user); };

    [Fact]
    public async Task CachedItemsAreFoundAndMissesAreRefreshedAndWrittenBack()
    {
        UseSearch(Url.Value);
        // A random index name keeps each run's documents apart.
        var index = "users-" + Guid.NewGuid().ToString("N")[..8];
        var calls = new List<string>();

        await ElasticSearchUtils.CachemeAsync(new CachedUser { Id = "u1", Name = "Ann" }, index);
        var hit = await ElasticSearchUtils.FindmeAsync($"SELECT * FROM \"{index}\" WHERE id = 'u1'",
            refreshAction: Refresh(new CachedUser { Id = "x" }, calls), indexName: index);
        Assert.Equal("Ann", hit.Name);
        // The hit came from the index, so the refresh delegate was not called.
        Assert.Empty(calls);

        var miss = await ElasticSearchUtils.FindmeAsync($"SELECT * FROM \"{index}\" WHERE id = 'u2'",
            refreshAction: Refresh(new CachedUser { Id = "u2", Name = "Bob" }, calls), indexName: index);
        Assert.Equal("Bob", miss.Name);
        var again = await ElasticSearchUtils.FindmeAsync($"SELECT * FROM \"{index}\" WHERE id = 'u2'",
            refreshAction: Refresh(new CachedUser(), calls), indexName: index);
        Assert.Equal("Bob", again.Name);
        // The one refresh call is for u2; the second u2 lookup was served from the document
        // written back after the miss.
        Assert.Equal(["u2"], calls);

        // Validation reads past the first row: the first row that passes wins.
        var valid = await ElasticSearchUtils.FindmeAsync<CachedUser>($"SELECT * FROM \"{index}\" ORDER BY id",
            additionalValidation: user => Task.FromResult(user.Name == "Bob"), indexName: index);
        Assert.Equal("u2", valid.Id);

        UseSearch("");
        var unconfigured = await ElasticSearchUtils.FindmeAsync("SELECT 1", refreshAction: Refresh(new CachedUser { Id = "u3" }, calls));
        // With an empty URI the lookup skips the index and returns the refresh delegate's result.
        Assert.Equal("u3", unconfigured.Id);
        // An empty query throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => ElasticSearchUtils.FindmeAsync<CachedUser>(""));
    }
}
