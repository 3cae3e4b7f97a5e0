/*
 * Stores role permission templates in a MongoDB collection, with an in-memory cache in front of
 * reads. Reads use GetOrCreateAsync under one key per role and one key for the full active list,
 * and each entry expires fifteen minutes after it is filled. Every write path stamps timestamps,
 * saves through SaveAsync's replace-by-Id upsert and then calls InvalidateCache, so the next read
 * reloads from the database.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Global;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Security;

public class RolePermissionTemplateRepository(OeCore oeCore, IMemoryCache cache) : DataRepository(oeCore: oeCore)
{
    /// <summary>
    /// Per-role keys are this prefix plus the role's string form, so each role is cached apart from
    /// the full list under CacheKeyAll.
    /// </summary>
    private const string CacheKeyPrefix = "role_template:";
    private const string CacheKeyAll = "role_templates:all";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(15);
    private IMemoryCache _cache = cache;

    public async Task<RolePermissionTemplate?> GetByRoleAsync(PlatformRole role)
    {
        var cacheKey = $"{CacheKeyPrefix}{role}";
        return await _cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            // Only active templates match, and only the first match is returned, so a role whose
            // template is inactive reads as null.
            return await DbCentre.RolePermissionTemplates
                .Where(rt => rt.Role == role && rt.IsActive)
                .FirstOrDefaultAsync();
        });
    }

    public async Task<List<RolePermissionTemplate>> GetAllActiveAsync()
    {
        return await _cache.GetOrCreateAsync(CacheKeyAll, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            return await DbCentre.RolePermissionTemplates
                .Where(rt => rt.IsActive)
                .ToListAsync();
        });
    }

    public async Task<RolePermissionTemplate> CreateAsync(RolePermissionTemplate template)
    {
        // A fresh Id is always assigned, so a template passed in with an existing Id is saved as a
        // new document rather than replacing the old one.
        template.Id = DbObjectId.NewId();
        template.CreatedOnUtc = DateTime.UtcNow;
        await SaveAsync(template);
        InvalidateCache(template.Role);
        return template;
    }

    /// <summary>
    /// Because SaveAsync upserts, an Id with no stored document is inserted rather than rejected.
    /// </summary>
    public async Task<RolePermissionTemplate?> UpdateAsync(RolePermissionTemplate template)
    {
        template.ModifiedOnUtc = DateTime.UtcNow;
        await SaveAsync(template);
        InvalidateCache(template.Role);
        return template;
    }

    public async Task<RolePermissionTemplate?> UpsertByRoleAsync(RolePermissionTemplate template)
    {
        // The lookup goes through the cache. Copying the found Id and creation time makes the save
        // overwrite that document instead of adding a second one for the role.
        var existing = await GetByRoleAsync(template.Role);
        if (existing is not null)
        {
            template.Id = existing.Id;
            template.CreatedOnUtc = existing.CreatedOnUtc;
            template.ModifiedOnUtc = DateTime.UtcNow;
        }
        else
        {
            template.Id = DbObjectId.NewId();
            template.CreatedOnUtc = DateTime.UtcNow;
        }

        await SaveAsync(template);
        InvalidateCache(template.Role);
        return template;
    }

    public async Task<bool> UpdatePermissionsAsync(PlatformRole role, List<DbObjectId> permissionIds, DbObjectId? modifiedBy = null)
    {
        // The template comes from the cache, so these edits change the cached object itself until
        // InvalidateCache below removes the entry, which it does even when the save fails.
        var template = await GetByRoleAsync(role);
        if (template is null) return false;

        template.PermissionIds = permissionIds;
        template.ModifiedOnUtc = DateTime.UtcNow;
        template.ModifiedBy = modifiedBy;
        try
        {
            await SaveAsync(template);
        }
        finally
        {
            InvalidateCache(role);
        }
        return true;
    }

    private async Task<RolePermissionTemplate> SaveAsync(RolePermissionTemplate template)
    {
        // Replacing by Id with IsUpsert set lets one call both insert new Ids and overwrite
        // existing ones.
        await DbCentre.GetCollection<RolePermissionTemplate>(null).ReplaceOneAsync(
            global::MongoDB.Driver.Builders<RolePermissionTemplate>.Filter.Eq(rt => rt.Id, template.Id),
            template,
            new global::MongoDB.Driver.ReplaceOptions { IsUpsert = true });
        return template;
    }

    private void InvalidateCache(PlatformRole? role = null)
    {
        // The full list is dropped on every call because any saved template may change which
        // templates are active.
        _cache.Remove(CacheKeyAll);
        if (role.HasValue)
            _cache.Remove($"{CacheKeyPrefix}{role.Value}");
    }
}
