/*
 * Reads and writes CDN configuration records in MongoDB. Domain lookups and listings go through
 * DbCentre.CdnConfigurations.Query with dictionary filters, while lookup by id and writes use the
 * typed collection from GetCollection. CreateAsync, UpdateAsync and DeleteAsync all write through
 * SaveAsync, which inserts or replaces depending on whether the Id is empty. Deleting only changes
 * Status to Deleted, and GetAllAsync passes no status filter.
 */
using System.Text.RegularExpressions;
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Kortex.Cdn;

namespace TorroZo.Data.Repositories.Kortex.Cdn;

public class CdnRepository(OeCore oeCore) : DataRepository(oeCore), IOEliteDataRepository
{
    public async Task<CdnConfiguration?> GetByDomainAsync(string domain)
    {
        // Escaping the domain and anchoring it with ^ and $ gives a whole-string, case-insensitive
        // match. For example, "Example.com" finds "example.com", but "cdn.example.com" does not.
        var filter = new Dictionary<string, object>
        {
            ["domain"] = new Dictionary<string, object> { ["$regex"] = "^" + Regex.Escape(domain) + "$", ["$options"] = "i" },
            ["status"] = (int)EntityStatus.Active
        };

        return await DbCentre.CdnConfigurations.Query(filter).FirstOrDefaultAsync();
    }

    public async Task<CdnConfiguration?> GetByIdAsync(DbObjectId id)
    {
        var collection = DbCentre.GetCollection<CdnConfiguration>();
        return await collection
            .Find(global::MongoDB.Driver.Builders<CdnConfiguration>.Filter.Eq(c => c.Id, id))
            .FirstOrDefaultAsync();
    }

    public async Task<List<CdnConfiguration>> GetActiveConfigurationsAsync()
    {
        var filter = new Dictionary<string, object>
        {
            ["status"] = (int)EntityStatus.Active
        };

        return await DbCentre.CdnConfigurations.Query(filter)
            .Sort("priority ASC, domain ASC")
            .ToListAsync();
    }

    public async Task<List<CdnConfiguration>> GetAllAsync()
    {
        var filter = new Dictionary<string, object>();

        return await DbCentre.CdnConfigurations.Query(filter)
            .Sort("priority ASC, domain ASC")
            .ToListAsync();
    }

    public async Task<CdnConfiguration> SaveAsync(CdnConfiguration configuration)
    {
        var collection = DbCentre.GetCollection<CdnConfiguration>();

        // An empty Id marks a new record. It gets a fresh id, both timestamps and Active status
        // before insert, so any status the caller set is overwritten.
        if (configuration.Id.IsEmpty)
        {
            // New configuration
            configuration.Id = DbObjectId.NewId();
            configuration.CreatedAt = DateTime.UtcNow;
            configuration.UpdatedAt = DateTime.UtcNow;
            configuration.Status = EntityStatus.Active;

            await collection.InsertOneAsync(configuration);
        }
        else
        {
            // Update existing configuration
            configuration.UpdatedAt = DateTime.UtcNow;

            var filter = global::MongoDB.Driver.Builders<CdnConfiguration>.Filter.Eq(c => c.Id, configuration.Id);
            // Replace stores the passed object whole. The caller must therefore supply every
            // field, including CreatedAt, and not just the changed ones.
            await collection.ReplaceOneAsync(filter, configuration);
        }

        return configuration;
    }

    public async Task<CdnConfiguration> CreateAsync(CdnConfiguration configuration)
    {
        return await SaveAsync(configuration);
    }

    public async Task<CdnConfiguration> UpdateAsync(CdnConfiguration configuration)
    {
        return await SaveAsync(configuration);
    }

    public async Task DeleteAsync(DbObjectId id)
    {
        var configuration = await GetByIdAsync(id);
        if (configuration != null)
        {
            // The record stays stored but marked Deleted, so the Active-only lookups stop
            // returning it. An unknown id does nothing.
            configuration.Status = EntityStatus.Deleted;
            configuration.UpdatedAt = DateTime.UtcNow;
            await SaveAsync(configuration);
        }
    }
}
