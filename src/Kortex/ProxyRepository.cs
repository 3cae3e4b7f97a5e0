/*
 * Reads and writes Kortex proxy configurations. Lookups work by domain plus Active status, by _id,
 * or by Active status alone. SaveAsync is the one write path, and create, update and delete all go
 * through it. An empty Id means insert with a new id and timestamps; otherwise the whole document
 * is replaced by Id. Deletion is soft: the status is set to Deleted and the configuration saved.
 */
using MongoDB.Driver;
using TorroZo.Common.Kortex.Proxy;

namespace TorroZo.Data.Repositories.Kortex;

public class ProxyRepository : DataRepository, IOEliteDataRepository
{
    public ProxyRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<ProxyConfiguration> GetByDomainAndPathAsync(string domain, string path)
    {
        var query = new Dictionary<string, object>
        {
            { "domain", domain },
            { "status", (int)EntityStatus.Active }
        };
        var configurations = await DbCentre.KortexProxyConfigurations.Query(query).ToListAsync();
        
        // Find the first configuration whose first routing rule matches the path
        return configurations.FirstOrDefault(p => 
        {
            var rule = p.RoutingRules.FirstOrDefault();
            var pattern = rule?.PathPattern ?? "";
            return path.StartsWith(pattern);
        });
    }

    public async Task<ProxyConfiguration> GetByIdAsync(RestmeObjectId id)
    {
        var query = new Dictionary<string, object>
        {
            { "_id", id }
        };

        return await DbCentre.KortexProxyConfigurations.Query(query)
            .FirstOrDefaultAsync();
    }

    public async Task<List<ProxyConfiguration>> GetActiveConfigurationsAsync()
    {
        var query = new Dictionary<string, object>
        {
            { "status", (int)EntityStatus.Active }
        };

        return await DbCentre.KortexProxyConfigurations.Query(query)
            .ToListAsync();
    }

    public async Task<ProxyConfiguration> SaveAsync(ProxyConfiguration configuration)
    {
        var collection = DbCentre.GetCollection<ProxyConfiguration>(null);

        // An empty Id marks a new configuration; it gets a fresh id and both timestamps before
        // insertion.
        if (configuration.Id.IsEmpty)
        {
            configuration.Id = RestmeObjectId.NewId();
            configuration.CreatedAt = DateTime.UtcNow;
            configuration.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(configuration);
        }
        else
        {
            configuration.UpdatedAt = DateTime.UtcNow;
            var filter = Builders<ProxyConfiguration>.Filter.Eq(z => z.Id, configuration.Id);
            // This replaces the entire stored document with the given object; with the driver's
            // default (no upsert), an id that matches nothing writes nothing, yet the
            // configuration is still returned.
            await collection.ReplaceOneAsync(filter, configuration);
        }

        return configuration;
    }

    public async Task<ProxyConfiguration> CreateAsync(ProxyConfiguration configuration)
    {
        return await SaveAsync(configuration);
    }

    public async Task<ProxyConfiguration> UpdateAsync(ProxyConfiguration configuration)
    {
        return await SaveAsync(configuration);
    }

    /// <summary>
    /// An unknown id is a no-op; a found configuration is kept but marked Deleted, which drops it
    /// from the Active-only lookups.
    /// </summary>
    public async Task DeleteAsync(RestmeObjectId id)
    {
        var configuration = await GetByIdAsync(id);
        if (configuration != null)
        {
            configuration.Status = EntityStatus.Deleted;
            await SaveAsync(configuration);
        }
    }
}
