/*
 * Reads and writes Permission documents in the DbCentre Permissions collection, keeping copies in
 * the _core cache. Single lookups by id or code pass a factory to _core.FindmeAsync; that factory
 * queries the database and caches the result under the same key only when a permission was found.
 * Every write goes through SaveAsync, which replaces the whole document by Id or inserts it, then
 * refreshes the per-id and per-code entries and overwrites the active-list entry with null for one
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using TorroZo.Common.Global;
using TorroZo.Common.Kortex;
using TorroZo.Common.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Security;

public class PermissionRepository : DataRepository
{
    /// <summary>
    /// Cache handle shared by every method; all cache reads and writes go through it.
    /// </summary>
    private OeCore _core = OeGlobalHub.CoreInstance;
    /// <summary>
    /// Per-id entries are this prefix plus the id's string form; GetByIdAsync, GetByIdsAsync and
    /// the write methods must build keys the same way so they hit the same entry.
    /// </summary>
    private const string CacheKeyPrefix = "permission:";
    private const string CacheKeyAllActive = "permissions:all_active";
    private const string CacheKeyByCode = "permission:code:";
    private const int CacheTtlSeconds = 900; // 15 minutes

    /// <summary>
    /// Get permission by ID
    /// </summary>
    public async Task<Permission> GetByIdAsync(DbObjectId id)
    {
        // Same key shape as GetByIdsAsync, so a permission fetched by either method is reused by
        // the other.
        var cacheKey = $"{CacheKeyPrefix}{id}";
        return await _core.FindmeAsync(cacheKey, factory: async () =>
        {
            var permission = await DbCentre.Permissions
                .Where(p => p.Id == id)
                .FirstOrDefaultAsync();

            // A missing permission is not cached, so a later call with the same id queries the
            // database again.
            if (permission != null)
            {
                await _core.CachemeAsync(cacheKey, permission, CacheTtlSeconds);
            }

            return permission;
        });
    }

    /// <summary>
    /// Get permission by code
    /// </summary>
    public async Task<Permission> GetByCodeAsync(string code)
    {
        // Keyed by the code string as given; codes differing only by case get separate entries.
        var cacheKey = $"{CacheKeyByCode}{code}";
        return await _core.FindmeAsync(cacheKey, factory: async () =>
        {
            var permission = await DbCentre.Permissions
                .Where(p => p.Code == code)
                .FirstOrDefaultAsync();

            if (permission != null)
            {
                await _core.CachemeAsync(cacheKey, permission, CacheTtlSeconds);
            }

            return permission;
        });
    }

    /// <summary>
    /// Get permissions by multiple IDs
    /// </summary>
    public async Task<List<Permission>> GetByIdsAsync(List<DbObjectId> ids)
    {
        if (ids == null || ids.Count == 0)
            return new List<Permission>();

        var permissions = new List<Permission>();
        // Duplicates are dropped first, so ids [a, b, a] cause two lookups and at most two
        // results, in first-seen order.
        var idsList = ids.Distinct().ToList();
        foreach (var id in idsList)
        {
            var cacheKey = $"{CacheKeyPrefix}{id}";
            var perm = await _core.FindmeAsync(cacheKey, factory: async () =>
            {
                var found = await DbCentre.Permissions.Where(p => p.Id == id).FirstOrDefaultAsync();
                if (found != null)
                    await _core.CachemeAsync(cacheKey, found, CacheTtlSeconds);
                return found;
            });
            // Ids with no matching document are skipped, so the result can be shorter than the
            // distinct input.
            if (perm != null)
                permissions.Add(perm);
        }
        return permissions;
    }

    /// <summary>
    /// Get permissions by codes
    /// </summary>
    public async Task<List<Permission>> GetByCodesAsync(List<string> codes)
    {
        if (codes == null || codes.Count == 0)
            return new List<Permission>();

        // Goes straight to the database without the cache, in one query.
        return await DbCentre.Permissions
            .Where(p => codes.Contains(p.Code))
            .ToListAsync();
    }

    /// <summary>
    /// Get all active permissions
    /// </summary>
    public async Task<List<Permission>> GetAllActiveAsync()
    {
        var cacheKey = CacheKeyAllActive;
        return await _core.FindmeAsync(cacheKey, factory: async () =>
        {
            var permissions = await DbCentre.Permissions
                .Where(p => p.IsActive)
                .OrderBy(p => p.Category)
                .ThenBy(p => p.SortOrder)
                .ToListAsync();

            // Unlike the single lookups, an empty list is cached too.
            await _core.CachemeAsync(cacheKey, permissions, CacheTtlSeconds);

            return permissions;
        }) ?? new List<Permission>();
    }

    /// <summary>
    /// Get permissions by category
    /// </summary>
    public async Task<List<Permission>> GetByCategoryAsync(string category)
    {
        return await DbCentre.Permissions
            .Where(p => p.Category == category && p.IsActive)
            .OrderBy(p => p.SortOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Get permissions by module
    /// </summary>
    public async Task<List<Permission>> GetByModuleAsync(string module)
    {
        return await DbCentre.Permissions
            .Where(p => p.Module == module && p.IsActive)
            .OrderBy(p => p.Category)
            .ThenBy(p => p.SortOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Create a new permission
    /// </summary>
    public async Task<Permission> CreateAsync(Permission permission)
    {
        // Any Id already on the argument is overwritten, so this always produces a new document.
        permission.Id = DbObjectId.NewId();
        permission.CreatedOnUtc = DateTime.UtcNow;

        await SaveAsync(permission);
        await _core.CachemeAsync($"{CacheKeyPrefix}{permission.Id}", permission, CacheTtlSeconds);
        // Writing null with a one-second lifetime is how entries are dropped here; every write
        // method does this for the active list because active membership or ordering may have
        // changed.
        await _core.CachemeAsync(CacheKeyAllActive, null!, 1); // Invalidate cache

        return permission;
    }

    /// <summary>
    /// Update an existing permission
    /// </summary>
    public async Task<Permission> UpdateAsync(Permission permission)
    {
        permission.ModifiedOnUtc = DateTime.UtcNow;

        await SaveAsync(permission);
        await _core.CachemeAsync($"{CacheKeyPrefix}{permission.Id}", permission, CacheTtlSeconds);
        // Refreshes the code entry; the entry under a previous code, if the code was changed, is
        // left as it is.
        await _core.CachemeAsync($"{CacheKeyByCode}{permission.Code}", permission, CacheTtlSeconds);
        await _core.CachemeAsync(CacheKeyAllActive, null!, 1); // Invalidate cache

        return permission;
    }

    /// <summary>
    /// Upsert permission by code (create or update)
    /// </summary>
    public async Task<Permission> UpsertByCodeAsync(Permission permission)
    {
        // May be served from the cache rather than the database.
        var existing = await GetByCodeAsync(permission.Code);

        if (existing != null)
        {
            // Reusing the stored Id makes SaveAsync replace that document instead of adding a
            // second one with the same code; the original creation time is carried over.
            permission.Id = existing.Id;
            permission.CreatedOnUtc = existing.CreatedOnUtc;
            permission.ModifiedOnUtc = DateTime.UtcNow;
        }
        else
        {
            permission.Id = DbObjectId.NewId();
            permission.CreatedOnUtc = DateTime.UtcNow;
        }

        await SaveAsync(permission);
        await _core.CachemeAsync($"{CacheKeyPrefix}{permission.Id}", permission, CacheTtlSeconds);
        await _core.CachemeAsync($"{CacheKeyByCode}{permission.Code}", permission, CacheTtlSeconds);
        await _core.CachemeAsync(CacheKeyAllActive, null!, 1); // Invalidate cache

        return permission;
    }

    /// <summary>
    /// Delete a permission (soft delete)
    /// </summary>
    public async Task<bool> SoftDeleteAsync(DbObjectId id)
    {
        var permission = await GetByIdAsync(id);
        if (permission == null)
            return false;

        // Protected permissions are refused before anything is changed; the comparison relies on
        // the ordering of ProtectionLevel values, so Full and any level above it both block
        // deletion.
        if (permission.IsSystemProtected || permission.ProtectionLevel >= ProtectionLevel.Full)
            throw new InvalidOperationException($"Permission '{permission.Code}' is system-protected and cannot be deleted.");

        // The document stays in the collection with IsActive false, so GetByIdAsync and
        // GetByCodeAsync still return it once the cache entries expire.
        permission.IsActive = false;
        permission.ModifiedOnUtc = DateTime.UtcNow;

        await SaveAsync(permission);
        await _core.CachemeAsync($"{CacheKeyPrefix}{id}", null!, 1); // Remove from cache
        await _core.CachemeAsync($"{CacheKeyByCode}{permission.Code}", null!, 1);
        await _core.CachemeAsync(CacheKeyAllActive, null!, 1); // Invalidate cache

        return true;
    }

    /// <summary>
    /// Check if permission code exists
    /// </summary>
    public async Task<bool> CodeExistsAsync(string code, DbObjectId? excludeId = null)
    {
        var query = DbCentre.Permissions.Where(p => p.Code == code);
        // Passing the id of the permission being edited lets it keep its own code without counting
        // as a clash.
        if (excludeId.HasValue)
            query = query.Where(p => p.Id != excludeId.Value);

        return await query.AnyAsync();
    }

    private async Task<Permission> SaveAsync(Permission permission)
    {
        // IsUpsert means a document with this Id is replaced whole, or inserted if none exists;
        // fields missing on the argument are not kept from the stored copy.
        await DbCentre.GetCollection<Permission>()
            .ReplaceOneAsync(
                global::MongoDB.Driver.Builders<Permission>.Filter.Eq(p => p.Id, permission.Id),
                permission,
                new global::MongoDB.Driver.ReplaceOptions { IsUpsert = true });

        return permission;
    }

    private void InvalidateCache(DbObjectId? id = null, string? code = null)
    {
        // Caching handled via _core.CachemeAsync calls in each method
    }
}
