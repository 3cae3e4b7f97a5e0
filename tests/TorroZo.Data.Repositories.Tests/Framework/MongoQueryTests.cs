/*
 * Runs MongoQuery, the id serializer and OeCore's cache against the test database. SeedAsync
 * inserts four TestItem rows, the fourth marked deleted. The query tests then check id storage and
 * matching, dictionary and lambda filters, sort strings, paging, counts, updates, replaces and
 * deletes. OeCoreCacheTests checks that FindmeAsync serves what CachemeAsync stored and otherwise
 * runs the supplied delegate on every call.
 */
using MongoDB.Bson;
using TorroZo.Data.Repositories.MongoDB;

namespace TorroZo.Data.Repositories.Tests.Framework;

/// <summary>The query object, the id serializer and the cache against the database.</summary>
public class MongoQueryTests
{
    private readonly DbCentre _db = new(TestDatabase.NewCore());

    private async Task<List<TestItem>> SeedAsync()
    {
        // SortOrder alternates 1, 0, 1, 0, and only item4 is Deleted.
        var items = Enumerable.Range(1, 4).Select(i => new TestItem
        {
            Name = "item" + i, SortOrder = i % 2, Status = i == 4 ? EntityStatus.Deleted : EntityStatus.Active
        }).ToList();
        foreach (var item in items)
            await new MongoQuery<TestItem>(_db.GetCollection<TestItem>()).InsertOneAsync(item);
        return items;
    }

    private MongoQuery<TestItem> Items => new(_db.GetCollection<TestItem>());

    [Fact]
    public async Task IdsRoundTripAsObjectIdsAndMatchByToString()
    {
        var items = await SeedAsync();
        Assert.All(items, i => Assert.False(i.Id.IsEmpty));

        // Reading the raw collection "testitem" shows the stored form: the id is an ObjectId and
        // the status an integer.
        var stored = await _db.GetBsonCollection("testitem").Find(new BsonDocument("name", "item2")).SingleAsync();
        Assert.Equal(BsonType.ObjectId, stored["_id"].BsonType);
        Assert.Equal(10, stored["status"].AsInt32);

        var id = items[1].Id.ToString();
        // Comparing Id.ToString() with a string still finds the item.
        var found = await Items.Query(x => x.Id.ToString() == id).FirstOrDefaultAsync();
        Assert.Equal("item2", found!.Name);
    }

    [Fact]
    public async Task FiltersSortsAndPagesCombine()
    {
        var items = await SeedAsync();
        var active = Items.Query(new Dictionary<string, object> { { "status", EntityStatus.Active } });

        // Among the active items, item1 and item3 have SortOrder 1. They fill the first page of
        // two, ordered by name.
        var page = await active.Sort("sortOrder desc, name asc").Paginated(0, 2, null).ToListAsync();
        Assert.Equal(["item1", "item3"], page.Select(p => p.Name));
        Assert.Equal(3, await active.CountAsync());

        var ids = new List<DbObjectId> { items[0].Id, items[3].Id };
        // Both ids match, including the Deleted item4, since no status filter applies here.
        Assert.Equal(2, await Items.Where(x => x.Id.IsOneOf(ids)).CountAsync());
        Assert.Equal(4, await Items.Where(ids.Count > 0, x => x.Id.IsOneOf(ids)).CountAsync());
    }

    [Fact]
    public async Task UpdatesReplacesAndDeletesReachTheStore()
    {
        var items = await SeedAsync();
        var first = Items.Where(x => x.Id == items[0].Id);

        var when = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        // The update key is the stored column name set by DbColumn.
        Assert.Equal(1, (await first.UpdateOneAsync(new Dictionary<string, object> { { "modified_on_utc", when } })).ModifiedCount);
        Assert.Equal(when, (await first.FirstOrDefaultAsync())!.ModifiedOnUtc);

        var added = new TestItem { Name = "upserted" };
        // With upsert, the item that is not yet stored is inserted.
        await Items.ReplaceAsync(added, upsert: true);
        Assert.True(await Items.Where(x => x.Name == "upserted").AnyAsync());

        // Only item1 to item3 are Active; item4 and the upserted item, left at its default status,
        // remain.
        Assert.Equal(3, (await Items.Where(x => x.Status == EntityStatus.Active).DeleteAsync()).DeletedCount);
    }

    [Fact]
    public void AnEmptyIdIsStoredAsNull()
    {
        // Touching the default instance registers the conventions before serializing without a
        // database.
        _ = OeCore.InstanceDefault;
        var document = new TestItem().ToBsonDocument();
        Assert.Equal(BsonNull.Value, document["_id"]);
        // An _id that is not an ObjectId, here 5, fails to deserialize with FormatException.
        Assert.Throws<FormatException>(() => global::MongoDB.Bson.Serialization.BsonSerializer.Deserialize<TestItem>(BsonDocument.Parse("{ _id: 5 }")));
    }
}

/// <summary>FindmeAsync and CachemeAsync share one in-process cache.</summary>
public class OeCoreCacheTests
{
    [Fact]
    public async Task FindmeServesWhatCachemeStoredElseRunsTheFallback()
    {
        var core = new OeCore();
        var key = "cache-" + Guid.NewGuid();
        var calls = 0;
        Task<string> Load() => Task.FromResult("value" + ++calls);

        // FindmeAsync leaves caching to the fallback, so an uncached key runs it each time.
        Assert.Equal("value1", await core.FindmeAsync(key, fallback: Load));
        Assert.Equal("value2", await core.FindmeAsync(key, factory: Load));

        await core.CachemeAsync(key, "set", 60);
        // Even a separate OeCore instance sees the cached value, and the fallback is not called.
        Assert.Equal("set", await new OeCore().FindmeAsync(key, fallback: Load));
        await core.CachemeAsync(key, null, ttlSeconds: 1);
        // A cached null does not count as a hit, so the factory runs again and returns value3.
        Assert.Equal("value3", await core.FindmeAsync(key, factory: Load));
    }
}
