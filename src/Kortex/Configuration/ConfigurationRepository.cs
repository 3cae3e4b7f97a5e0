/*
 * Stores and queries configuration sets in a MongoDB collection reached through DbCentre. The
 * write paths (create, update, soft delete, change log) stamp IDs and UTC timestamps, then all go
 * through SaveConfigurationSetAsync, which inserts or upserts by Id. Every Get method matches
 * environment, application, scope and name without regard to case, by lower-casing both sides.
 * Each Get method also returns only Active sets, so a soft-deleted set drops out of them. Nested
 * entries are stamped recursively with IDs, timestamps and parent links before each save from
 * create or update.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Kortex.Configuration;

public class ConfigurationRepository : DataRepository, IOEliteDataRepository
{
    public ConfigurationRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Creates a new configuration set
    /// </summary>
    public async Task<ConfigurationSet> CreateConfigurationSetAsync(TorroZo.Common.Kortex.Configuration.ConfigurationSet configSet)
    {
        // A set without an Id gets a fresh one and a creation time; a set that already has an Id
        // keeps its existing CreatedAt.
        if (configSet.Id.IsEmpty)
        {
            configSet.Id = DbObjectId.NewId();
            configSet.CreatedAt = DateTime.UtcNow;
        }
        
        configSet.UpdatedAt = DateTime.UtcNow;
        // Create forces Active, so the new set is visible to the Get methods, which all filter on
        // Active.
        configSet.Status = EntityStatus.Active;
        
        // Update child entries
        if (configSet.Entries?.Any() == true)
        {
            // Root entries get a null parent; UpdateConfigurationEntries then links each nested
            // level to its parent.
            UpdateConfigurationEntries(configSet.Entries, null);
        }
        
        return await SaveConfigurationSetAsync(configSet);
    }

    /// <summary>
    /// Gets a configuration set by environment, application and scope
    /// </summary>
    public async Task<ConfigurationSet> GetConfigurationSetAsync(string environment, string application, string scope)
    {
        // Each field is compared after lower-casing both sides, so "Prod" finds a stored "prod".
        return await DbCentre.ConfigurationSets
            .Where(c => c.Environment.ToLower() == environment.ToLower() 
                     && c.Application.ToLower() == application.ToLower() 
                     && c.Scope.ToLower() == scope.ToLower()
                     && c.Status == EntityStatus.Active)
            .FetchAsync();
    }

    /// <summary>
    /// Gets a configuration set by name, environment and application
    /// </summary>
    public async Task<ConfigurationSet> GetConfigurationSetByNameAsync(string name, string environment = null, string application = null)
    {
        var query = DbCentre.ConfigurationSets
            .Where(c => c.Name.ToLower() == name.ToLower() && c.Status == EntityStatus.Active);
        
        // A null or empty environment or application skips its filter, so a name alone matches
        // across all environments and applications.
        if (!string.IsNullOrEmpty(environment))
        {
            query = query.Where(c => c.Environment.ToLower() == environment.ToLower());
        }
        
        if (!string.IsNullOrEmpty(application))
        {
            query = query.Where(c => c.Application.ToLower() == application.ToLower());
        }
        
        return await query.FetchAsync();
    }

    /// <summary>
    /// Gets all configuration sets for an application
    /// </summary>
    public async Task<List<ConfigurationSet>> GetApplicationConfigurationsAsync(string application, string environment = null)
    {
        var query = DbCentre.ConfigurationSets
            .Where(c => c.Application.ToLower() == application.ToLower() && c.Status == EntityStatus.Active);
        
        if (!string.IsNullOrEmpty(environment))
        {
            query = query.Where(c => c.Environment.ToLower() == environment.ToLower());
        }
        
        // Results are grouped by environment, then scope, for example dev/api, dev/web, prod/api.
        return await query
            .OrderBy(c => c.Environment)
            .ThenBy(c => c.Scope)
            .ToListAsync();
    }

    /// <summary>
    /// Gets configurations by scope across environments
    /// </summary>
    public async Task<List<ConfigurationSet>> GetConfigurationsByScopeAsync(string scope, string environment = null)
    {
        var query = DbCentre.ConfigurationSets
            .Where(c => c.Scope.ToLower() == scope.ToLower() && c.Status == EntityStatus.Active);
        
        if (!string.IsNullOrEmpty(environment))
        {
            query = query.Where(c => c.Environment.ToLower() == environment.ToLower());
        }
        
        // Sorting by application and then environment keeps each application's copies of a scope
        // next to each other.
        return await query
            .OrderBy(c => c.Application)
            .ThenBy(c => c.Environment)
            .ToListAsync();
    }

    /// <summary>
    /// Updates a configuration set
    /// </summary>
    public async Task<ConfigurationSet> UpdateConfigurationSetAsync(TorroZo.Common.Kortex.Configuration.ConfigurationSet configurationSet)
    {
        // Set ID and timestamps if new
        if (configurationSet.Id.IsEmpty)
        {
            configurationSet.Id = DbObjectId.NewId();
            configurationSet.CreatedAt = DateTime.UtcNow;
        }
        
        // Unlike CreateConfigurationSetAsync, this leaves Status as the caller passed it, so it is
        // written through unchanged.
        configurationSet.UpdatedAt = DateTime.UtcNow;
        
        // Update child entries
        if (configurationSet.Entries?.Any() == true)
        {
            UpdateConfigurationEntries(configurationSet.Entries, null);
        }
        
        return await SaveConfigurationSetAsync(configurationSet);
    }

    /// <summary>
    /// Soft deletes a configuration set
    /// </summary>
    public async Task DeleteConfigurationSetAsync(DbObjectId configurationSetId)
    {
        // The lookup is by raw _id with no status filter, so an already-deleted set is found again
        // and re-saved with a new UpdatedAt.
        var configSet = await DbCentre.ConfigurationSets
            .Query(new Dictionary<string, object> { { "_id", configurationSetId } })
            .FirstOrDefaultAsync();
        
        if (configSet != null)
        {
            // Deletion only flips Status: the document stays in the collection but no longer
            // matches the Active-only Get methods.
            configSet.Status = EntityStatus.Deleted;
            configSet.UpdatedAt = DateTime.UtcNow;
            await SaveConfigurationSetAsync(configSet);
        }
    }

    /// <summary>
    /// Soft deletes a configuration set by name, environment and application
    /// </summary>
    public async Task DeleteConfigurationSetAsync(string name, string environment = null, string application = null)
    {
        // The name lookup returns only Active sets, so a set already deleted is not found and the
        // call does nothing.
        var configSet = await GetConfigurationSetByNameAsync(name, environment, application);
        if (configSet != null)
        {
            await DeleteConfigurationSetAsync(configSet.Id);
        }
    }

    /// <summary>
    /// Gets configuration sets by tags
    /// </summary>
    public async Task<List<ConfigurationSet>> GetConfigurationsByTagsAsync(List<string> tags, string environment = null)
    {
        // A set matches when at least one of its tags is in the given list, so an empty list
        // matches no set.
        var query = DbCentre.ConfigurationSets
            .Where(c => c.Tags.Any(t => tags.Contains(t)) && c.Status == EntityStatus.Active);
        
        if (!string.IsNullOrEmpty(environment))
        {
            query = query.Where(c => c.Environment.ToLower() == environment.ToLower());
        }
        
        return await query
            .OrderBy(c => c.Application)
            .ThenBy(c => c.Scope)
            .ToListAsync();
    }

    /// <summary>
    /// Adds a change log entry to a configuration set
    /// </summary>
    public async Task AddChangeLogAsync(DbObjectId configurationSetId, ConfigurationChangeLog changeLog)
    {
        // The set is loaded by _id whatever its status, so a deleted set still takes change log
        // entries; an unknown Id is ignored without error.
        var configSet = await DbCentre.ConfigurationSets
            .Query(new Dictionary<string, object> { { "_id", configurationSetId } })
            .FirstOrDefaultAsync();
        
        if (configSet != null)
        {
            if (configSet.ChangeHistory == null)
            {
                configSet.ChangeHistory = new List<ConfigurationChangeLog>();
            }
            
            // Any timestamp the caller set is overwritten with the current time, so the trimming
            // below treats this entry as the newest.
            changeLog.Timestamp = DateTime.UtcNow;
            configSet.ChangeHistory.Add(changeLog);
            configSet.UpdatedAt = DateTime.UtcNow;
            
            // Keep only last 100 changes
            if (configSet.ChangeHistory.Count > 100)
            {
                // With 101 entries, the oldest one by Timestamp is dropped; the list that is kept
                // comes back newest first rather than in the order entries were added.
                configSet.ChangeHistory = configSet.ChangeHistory
                    .OrderByDescending(c => c.Timestamp)
                    .Take(100)
                    .ToList();
            }
            
            await SaveConfigurationSetAsync(configSet);
        }
    }

    /// <summary>
    /// Gets all configuration sets
    /// </summary>
    public async Task<List<ConfigurationSet>> GetAllConfigurationSetsAsync(string environment = null, string application = null)
    {
        var query = DbCentre.ConfigurationSets
            .Where(c => c.Status == EntityStatus.Active);
        
        if (!string.IsNullOrEmpty(environment))
        {
            query = query.Where(c => c.Environment.ToLower() == environment.ToLower());
        }
        
        if (!string.IsNullOrEmpty(application))
        {
            query = query.Where(c => c.Application.ToLower() == application.ToLower());
        }
        
        // The result is ordered by environment, then application, then name.
        return await query
            .OrderBy(c => c.Environment)
            .ThenBy(c => c.Application)
            .ThenBy(c => c.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Saves a configuration set entity to the database
    /// </summary>
    private async Task<ConfigurationSet> SaveConfigurationSetAsync(TorroZo.Common.Kortex.Configuration.ConfigurationSet configSet)
    {
        var collection = DbCentre.GetCollection<ConfigurationSet>();
        
        // Sets created through the public methods already carry an Id, so they take the upsert
        // branch below.
        if (configSet.Id.IsEmpty)
        {
            // Only a set that reaches this method with an empty Id takes this branch; the delete
            // and change-log paths pass sets loaded from the store.
            configSet.Id = DbObjectId.NewId();
            configSet.CreatedAt = DateTime.UtcNow;
            configSet.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(configSet);
        }
        else
        {
            configSet.UpdatedAt = DateTime.UtcNow;
            // The filter matches on the document Id, so the whole stored document is replaced,
            // including its entries and change history.
            var filter = global::MongoDB.Driver.Builders<ConfigurationSet>.Filter.Eq(c => c.Id, configSet.Id);
            // The upsert inserts a set whose Id is not stored yet (a new set from create or update)
            // and replaces the stored one otherwise.
            await collection.ReplaceOneAsync(filter, configSet, new ReplaceOptions { IsUpsert = true });
        }
        
        return configSet;
    }

    /// <summary>
    /// Recursively updates configuration entries with parent-child relationships
    /// </summary>
    private void UpdateConfigurationEntries(List<ConfigurationEntry> entries, DbObjectId? parentId)
    {
        foreach (var entry in entries)
        {
            if (entry.Id.IsEmpty)
            {
                // The Id is assigned before recursing so that the children below receive this
                // entry's new Id as their ParentId.
                entry.Id = DbObjectId.NewId();
                entry.CreatedAt = DateTime.UtcNow;
            }
            
            entry.UpdatedAt = DateTime.UtcNow;
            // ParentId is overwritten on every save, so the links always follow the current
            // nesting of the list, and root entries get null.
            entry.ParentId = parentId;
            
            if (entry.Children?.Any() == true)
            {
                UpdateConfigurationEntries(entry.Children, entry.Id);
            }
        }
    }
}
