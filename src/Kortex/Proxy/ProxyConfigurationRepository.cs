/*
 * Queries and saves proxy configurations. Most filters are field-name dictionaries passed to
 * DbCentre.ProxyConfigurations.Query. Every lookup except GetAllAsync requires Active status, and
 * lists come back with the highest priority first. Writes use the typed MongoDB driver, and
 * deleting marks a configuration Deleted in place.
 */
using System.Text.RegularExpressions;
using MongoDB.Driver;
using TorroZo.Common.Kortex.Proxy;

namespace TorroZo.Data.Repositories.Kortex.Proxy;

public class ProxyConfigurationRepository : DataRepository, IOEliteDataRepository
{
    public ProxyConfigurationRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<List<ProxyConfiguration>> GetAllAsync()
    {
        // An empty filter matches every document, deleted ones included. Results go from high to
        // low priority, with ties ordered by domain A to Z.
        var query = new Dictionary<string, object>();
        return await DbCentre.ProxyConfigurations.Query(query)
            .Sort("priority DESC, domain ASC")
            .ToListAsync();
    }

    public async Task<List<ProxyConfiguration>> GetActiveConfigurationsAsync()
    {
        var query = new Dictionary<string, object>
        {
            { "status", (int)EntityStatus.Active }
        };

        return await DbCentre.ProxyConfigurations.Query(query)
            .Sort("priority DESC, domain ASC")
            .ToListAsync();
    }

    public async Task<ProxyConfiguration?> GetConfigurationByDomainAsync(string domain)
    {
        // The domain is escaped, anchored and matched ignoring case, so it must equal the stored
        // domain apart from case. For "a.b" the pattern is ^a\.b$, which matches "A.B" but not
        // "axb" or "x.a.b".
        var query = new Dictionary<string, object>
        {
            { 
                "domain", new Dictionary<string, object> 
                { 
                    { "$regex", "^" + Regex.Escape(domain) + "$" }, 
                    { "$options", "i" } 
                } 
            },
            { "status", (int)EntityStatus.Active }
        };

        // No sort is applied, so when several active configurations match, whichever the query
        // returns first is used.
        return await DbCentre.ProxyConfigurations.Query(query).FirstOrDefaultAsync();
    }

    public async Task<List<ProxyConfiguration>> GetZoneConfigurationsAsync(DbObjectId zoneId)
    {
        var query = new Dictionary<string, object>
        {
            { "zoneId", zoneId.ToString() },
            { "status", (int)EntityStatus.Active }
        };

        return await DbCentre.ProxyConfigurations.Query(query)
            .Sort("priority DESC")
            .ToListAsync();
    }

    public async Task<List<ProxyConfiguration>> GetConfigurationsByTypeAsync(ProxyType type)
    {
        var query = new Dictionary<string, object>
        {
            { "type", (int)type },
            { "status", (int)EntityStatus.Active }
        };

        return await DbCentre.ProxyConfigurations.Query(query)
            .Sort("priority DESC")
            .ToListAsync();
    }

    public async Task<ProxyConfiguration> SaveAsync(ProxyConfiguration configuration)
    {
        var collection = DbCentre.GetCollection<ProxyConfiguration>();
        
        // An empty Id gets a new Id and both timestamps before insert. Otherwise the document is
        // replaced whole and only UpdatedAt changes. The replace does not upsert, so an unstored
        // Id writes nothing.
        if (configuration.Id.IsEmpty)
        {
            configuration.Id = DbObjectId.NewId();
            configuration.CreatedAt = DateTime.UtcNow;
            configuration.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(configuration);
        }
        else
        {
            configuration.UpdatedAt = DateTime.UtcNow;
            var filter = Builders<ProxyConfiguration>.Filter.Eq(c => c.Id, configuration.Id);
            await collection.ReplaceOneAsync(filter, configuration);
        }

        return configuration;
    }

    /// <summary>
    /// Delegates directly to SaveAsync, so it behaves the same.
    /// </summary>
    public async Task<ProxyConfiguration> SaveConfigurationAsync(ProxyConfiguration configuration)
    {
        return await SaveAsync(configuration);
    }

    public async Task<List<ProxyConfiguration>> GetConfigurationsByPortAsync(int port)
    {
        var query = new Dictionary<string, object>
        {
            { "listenPort", port },
            { "status", (int)EntityStatus.Active }
        };

        // Only priority is sorted here, so configurations on the same port with equal priority
        // come back in no defined order.
        return await DbCentre.ProxyConfigurations.Query(query)
            .Sort("priority DESC")
            .ToListAsync();
    }

    public async Task DeleteConfigurationAsync(DbObjectId configurationId)
    {
        var collection = DbCentre.GetCollection<ProxyConfiguration>();
        var filter = Builders<ProxyConfiguration>.Filter.Eq(c => c.Id, configurationId);
        
        // Reads and replaces with the same Id filter and sets UpdatedAt itself instead of calling
        // SaveAsync. An unknown Id leaves the collection unchanged.
        var configuration = await collection.Find(filter).FirstOrDefaultAsync();
        if (configuration != null)
        {
            configuration.Status = EntityStatus.Deleted;
            configuration.UpdatedAt = DateTime.UtcNow;
            await collection.ReplaceOneAsync(filter, configuration);
        }
    }
}
