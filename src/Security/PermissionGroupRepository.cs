/*
 * Serves permission groups from a MongoDB collection, reading through an OeCore cache under three
 * kinds of keys: by id, by code, and one key for the whole active list. Each read method passes a
 * fallback to FindmeAsync that queries DbCentre and stores what it finds for CacheTtlSeconds.
 * Writes go through SaveAsync, and then the affected keys are cached again or evicted. Eviction
 * overwrites a key with null and a one-second lifetime, and the active-list key is evicted after
 * every write.
 */
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Security;

public class PermissionGroupRepository : DataRepository
{
    /// <summary>
    /// Each repository instance creates its own OeCore, so every cache call below goes through this
    /// one object.
    /// </summary>
    private readonly OeCore _cache = new();

    private const string CacheKeyPrefix = "permission_group:";
    private const string CacheKeyAllActive = "permission_groups:all_active";
    /// <summary>
    /// This key shares the "permission_group:" start with CacheKeyPrefix, so code "admin" gives
    /// "permission_group:code:admin" and id entries take the prefix plus the id.
    /// </summary>
    private const string CacheKeyByCode = "permission_group:code:";
    /// <summary>
    /// 900 seconds is fifteen minutes for each entry written here, except evictions, which use one
    /// second.
    /// </summary>
    private const int CacheTtlSeconds = 900;

    public async Task<PermissionGroup?> GetByIdAsync(DbObjectId id)
    {
        var cacheKey = $"{CacheKeyPrefix}{id}";
        // The fallback caches only a non-null result, so a missing id leaves no cache entry and
        // returns null.
        return await _cache.FindmeAsync<PermissionGroup?>(cacheKey, fallback: async () =>
        {
            var entity = await DbCentre.PermissionGroups
                .Where(pg => pg.Id == id)
                .FirstOrDefaultAsync();
            if (entity != null)
                await _cache.CachemeAsync(cacheKey, entity, ttlSeconds: CacheTtlSeconds);
            return entity;
        });
    }

    public async Task<PermissionGroup?> GetByCodeAsync(string code)
    {
        var cacheKey = CacheKeyByCode + code;
        return await _cache.FindmeAsync<PermissionGroup?>(cacheKey, fallback: async () =>
        {
            var entity = await DbCentre.PermissionGroups
                .Where(pg => pg.Code == code)
                .FirstOrDefaultAsync();
            if (entity != null)
                await _cache.CachemeAsync(cacheKey, entity, ttlSeconds: CacheTtlSeconds);
            return entity;
        });
    }

    public async Task<List<PermissionGroup>> GetAllActiveAsync()
    {
        var cacheKey = CacheKeyAllActive;
        // Unlike the single-item reads, the fallback caches the list even when it is empty,
        // ordered by SortOrder. A null from FindmeAsync becomes an empty list, so callers never
        // get null.
        return await _cache.FindmeAsync<List<PermissionGroup>?>(cacheKey, fallback: async () =>
        {
            var list = await DbCentre.PermissionGroups
                .Where(pg => pg.IsActive)
                .OrderBy(pg => pg.SortOrder)
                .ToListAsync();
            await _cache.CachemeAsync(cacheKey, list, ttlSeconds: CacheTtlSeconds);
            return list;
        }) ?? new List<PermissionGroup>();
    }

    public async Task<PermissionGroup> CreateAsync(PermissionGroup group)
    {
        group.Id = DbObjectId.NewId();
        group.CreatedOnUtc = DateTime.UtcNow;
        await SaveAsync(group);
        // The group is cached under its new id only; the list key is evicted because a new group
        // may belong in it.
        await _cache.CachemeAsync($"{CacheKeyPrefix}{group.Id}", group, ttlSeconds: CacheTtlSeconds);
        await _cache.CachemeAsync(CacheKeyAllActive, null!, ttlSeconds: 1); // invalidate
        return group;
    }

    public async Task<PermissionGroup> UpdateAsync(PermissionGroup group)
    {
        group.ModifiedOnUtc = DateTime.UtcNow;
        await SaveAsync(group);
        // The id and code entries are overwritten with the saved object rather than evicted. If
        // the code changed, the entry under the old code stays.
        await _cache.CachemeAsync($"{CacheKeyPrefix}{group.Id}", group, ttlSeconds: CacheTtlSeconds);
        await _cache.CachemeAsync(CacheKeyByCode + group.Code, group, ttlSeconds: CacheTtlSeconds);
        await _cache.CachemeAsync(CacheKeyAllActive, null!, ttlSeconds: 1);
        return group;
    }

    public async Task<PermissionGroup> UpsertByCodeAsync(PermissionGroup group)
    {
        // Matching is by code. An existing group keeps its Id and CreatedOnUtc, so SaveAsync
        // replaces that document instead of adding a second one.
        var existing = await GetByCodeAsync(group.Code);
        if (existing != null)
        {
            group.Id = existing.Id;
            group.CreatedOnUtc = existing.CreatedOnUtc;
            group.ModifiedOnUtc = DateTime.UtcNow;
        }
        else
        {
            group.Id = DbObjectId.NewId();
            group.CreatedOnUtc = DateTime.UtcNow;
        }
        await SaveAsync(group);
        await InvalidateCache(group.Id, group.Code);
        return group;
    }

    public async Task<bool> DeleteAsync(DbObjectId id)
    {
        // Read first so the entry under the group's code is evicted as well.
        var existing = await DbCentre.PermissionGroups.Where(pg => pg.Id == id).FirstOrDefaultAsync();
        var col = DbCentre.GetCollection<PermissionGroup>();
        var result = await col.DeleteOneAsync(
            Builders<PermissionGroup>.Filter.Eq(pg => pg.Id, id));
        // When nothing was deleted, the cache is left as it is. If the earlier read found nothing,
        // only the id and list keys are evicted.
        if (result.DeletedCount > 0)
        {
            await InvalidateCache(id, existing?.Code);
            return true;
        }
        return false;
    }

    private async Task<PermissionGroup> SaveAsync(PermissionGroup group)
    {
        // IsUpsert makes this insert the document when no document has the same Id, so one path
        // serves both create and update.
        await DbCentre.GetCollection<PermissionGroup>().ReplaceOneAsync(
            Builders<PermissionGroup>.Filter.Eq(pg => pg.Id, group.Id),
            group,
            new ReplaceOptions { IsUpsert = true });
        return group;
    }

    /// <summary>
    /// The id key is evicted only when an id is given, and the code key only when the code is
    /// non-empty. The list key is always evicted.
    /// </summary>
    private async Task InvalidateCache(DbObjectId? id = null, string? code = null)
    {
        if (id.HasValue)
            await _cache.CachemeAsync($"{CacheKeyPrefix}{id.Value}", null!, ttlSeconds: 1);
        if (!string.IsNullOrEmpty(code))
            await _cache.CachemeAsync(CacheKeyByCode + code, null!, ttlSeconds: 1);
        await _cache.CachemeAsync(CacheKeyAllActive, null!, ttlSeconds: 1);
    }
}
