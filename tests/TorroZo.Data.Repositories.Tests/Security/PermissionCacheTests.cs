/*
 * Checks that PermissionRepository and PermissionGroupRepository serve reads from a cache until
 * one of their own writes evicts the entries. Each test changes a document directly through
 * DbCentre, then checks whether reads through the repository see the change. All tests share the
 * default core and its database, so each uses a randomly suffixed code to avoid clashing with
 * records from other tests.
 */
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Security;

namespace TorroZo.Data.Repositories.Tests.Security;

/// <summary>
/// PermissionRepository and PermissionGroupRepository have no constructor taking an OeCore, so they
/// run on OeCore.InstanceDefault; these tests point it at a database of their own once per run.
/// </summary>
public class PermissionCacheTests
{
    /// <summary>
    /// Lazy points the default core at the test database only once, even though each test creates a
    /// new class instance.
    /// </summary>
    private static readonly Lazy<OeCore> DefaultCore = new(() =>
    {
        var test = TestDatabase.NewCore();
        OeCore.InstanceDefault.MongoUrl = test.MongoUrl;
        OeCore.InstanceDefault.MongoDatabaseName = test.MongoDatabaseName;
        return OeCore.InstanceDefault;
    });

    private readonly DbCentre _db = new(DefaultCore.Value);
    private readonly string _code = "orders." + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task PermissionsAreServedFromTheCacheUntilAWriteThroughTheRepository()
    {
        var permissions = new PermissionRepository();
        // The reads below return the Module value from before the direct update, showing they come
        // from the cache.
        var read = await permissions.UpsertByCodeAsync(new Permission { Code = _code, Category = "orders", IsActive = true });

        // A change made behind the repository's back is not seen while the entries are cached.
        await _db.GetCollection<Permission>().UpdateOneAsync(p => p.Id == read.Id, Builders<Permission>.Update.Set(p => p.Module, "direct"));
        Assert.Equal("", (await permissions.GetByIdAsync(read.Id)).Module);
        Assert.Equal("", (await permissions.GetByCodeAsync(_code)).Module);
        Assert.Contains(await permissions.GetAllActiveAsync(), p => p.Id == read.Id);

        // Deleting evicts the entries, so the next reads see the database again.
        Assert.True(await permissions.SoftDeleteAsync(read.Id));
        await _db.GetCollection<Permission>().UpdateOneAsync(p => p.Id == read.Id, Builders<Permission>.Update.Set(p => p.Module, "after"));
        // After the soft delete, the by-id read sees "after", so the entry was evicted and
        // reloaded from the database.
        Assert.Equal("after", (await permissions.GetByIdAsync(read.Id)).Module);
        Assert.False((await permissions.GetByCodeAsync(_code)).IsActive);
        Assert.DoesNotContain(await permissions.GetAllActiveAsync(), p => p.Id == read.Id);
        // The soft-deleted record still holds the code, so the code counts as taken. Excluding the
        // record's own id leaves no match.
        Assert.True(await permissions.CodeExistsAsync(_code));
        Assert.False(await permissions.CodeExistsAsync(_code, read.Id));
    }

    [Fact]
    public async Task ProtectedPermissionsCannotBeDeleted()
    {
        var permissions = new PermissionRepository();
        var full = await permissions.CreateAsync(new Permission { Code = _code, ProtectionLevel = ProtectionLevel.Full, IsActive = true });

        // A permission with Full protection cannot be soft-deleted: the call throws and the
        // permission stays active.
        await Assert.ThrowsAsync<InvalidOperationException>(() => permissions.SoftDeleteAsync(full.Id));
        Assert.True((await permissions.GetByIdAsync(full.Id)).IsActive);
        // Soft-deleting an unknown id returns false.
        Assert.False(await permissions.SoftDeleteAsync(DbObjectId.NewId()));
    }

    [Fact]
    public async Task PermissionGroupsAreCachedByIdAndCodeUntilUpdatedOrDeleted()
    {
        var groups = new PermissionGroupRepository();
        var group = await groups.UpsertByCodeAsync(new PermissionGroup { Code = _code, IsActive = true, SortOrder = 1 });
        Assert.Equal(group.Id, (await groups.GetByCodeAsync(_code))!.Id);
        Assert.Equal(group.Id, (await groups.GetByIdAsync(group.Id))!.Id);

        await _db.GetCollection<PermissionGroup>().UpdateOneAsync(g => g.Id == group.Id, Builders<PermissionGroup>.Update.Set(g => g.SortOrder, 5));
        // The direct change to 5 is not seen; the cached value 1 is returned.
        Assert.Equal(1, (await groups.GetByIdAsync(group.Id))!.SortOrder);

        group.SortOrder = 7;
        await groups.UpdateAsync(group);
        // An update through the repository refreshes the cached entry, so 7 is read.
        Assert.Equal(7, (await groups.GetByIdAsync(group.Id))!.SortOrder);
        Assert.Contains(await groups.GetAllActiveAsync(), g => g.Id == group.Id);

        Assert.True(await groups.DeleteAsync(group.Id));
        // After DeleteAsync the group can no longer be found by id, by code, or among the active
        // groups.
        Assert.Null(await groups.GetByIdAsync(group.Id));
        Assert.DoesNotContain(await groups.GetAllActiveAsync(), g => g.Id == group.Id);
        Assert.Null(await groups.GetByCodeAsync(_code));
    }
}
