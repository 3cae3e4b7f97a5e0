/*
 * Stores load-balancing configurations and updates the health of their targets. Targets live
 * inside their configuration, so a health update finds the owning configuration among the enabled
 * ones, edits the target in memory and writes the whole configuration back through SaveAsync.
 * DeleteAsync also uses SaveAsync, keeping deleted configurations in the collection with a Deleted
 * status.
 */
using MongoDB.Driver;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Interface;

namespace TorroZo.Data.Repositories.Kortex;

public class LoadBalancingRepository : DataRepository, IOEliteDataRepository
{
    public LoadBalancingRepository(OeCore oeCore) : base(oeCore) { }

    public async Task<LoadBalancingConfiguration> GetByIdAsync(RestmeObjectId id)
    {
        var filter = new Dictionary<string, object> {
            { "_id", id }
        };
        return await DbCentre.KortexLoadBalancingConfigurations.Query(filter).FirstOrDefaultAsync();
    }

    public async Task<LoadBalancingConfiguration> GetByZoneIdAsync(RestmeObjectId zoneId)
    {
        // Filters on zoneId only, not on status, and returns the first match, so a configuration
        // of any status can come back.
        var filter = new Dictionary<string, object> {
            { "zoneId", zoneId }
        };
        return await DbCentre.KortexLoadBalancingConfigurations.Query(filter).FirstOrDefaultAsync();
    }

    public async Task<List<LoadBalancingConfiguration>> GetActiveConfigurationsAsync()
    {
        var filter = new Dictionary<string, object> {
            { "status", (int)EntityStatus.Enabled }
        };
        return await DbCentre.KortexLoadBalancingConfigurations.Query(filter).ToListAsync();
    }

    public async Task<LoadBalancingConfiguration> SaveAsync(LoadBalancingConfiguration configuration)
    {
        var collection = DbCentre.GetCollection<LoadBalancingConfiguration>();
        
        // New configurations get an id and both timestamps before insertion. Existing ones get
        // only a fresh UpdatedAt and replace the stored document with the same Id.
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
            var filter = Builders<LoadBalancingConfiguration>.Filter.Eq(z => z.Id, configuration.Id);
            await collection.ReplaceOneAsync(filter, configuration);
        }
        
        return configuration;
    }

    public async Task UpdateTargetHealthAsync(RestmeObjectId targetId, HealthStatus status, int responseTimeMs)
    {
        // Only enabled configurations are searched. The loop stops at the first one holding a
        // target with this id, so only that configuration is saved.
        var configurations = await GetActiveConfigurationsAsync();
        foreach (var config in configurations)
        {
            var target = config.Targets.FirstOrDefault(t => t.Id == targetId);
            if (target != null)
            {
                target.HealthStatus = status;
                // The given response time replaces AverageMs outright and is not combined with
                // earlier values.
                target.ResponseTime.AverageMs = responseTimeMs;
                target.LastHealthCheck = DateTime.UtcNow;
                await SaveAsync(config);
                break;
            }
        }
    }

    public async Task UpdateTargetHealthAsync(HealthCheckResult result)
    {
        var configurations = await GetActiveConfigurationsAsync();
        foreach (var config in configurations)
        {
            // Targets are matched by the checked endpoint's host and port, not by id. For example,
            // a result for port 8080 on a host updates the target with that host and port 8080 in
            // the first enabled configuration that has one.
            var target = config.Targets.FirstOrDefault(t => 
                t.Host == result.Endpoint.Host && t.Port == result.Endpoint.Port);
            
            if (target != null)
            {
                target.HealthStatus = result.Status;
                target.ResponseTime.AverageMs = (int)result.ResponseTimeMs;
                target.LastHealthCheck = result.CheckedAt;
                
                // Update connection count if available
                if (result.Metadata.ContainsKey("ConnectionCount"))
                {
                    // Convert.ToInt32 throws if the metadata value cannot be converted, and the
                    // save below would then not run.
                    target.CurrentConnections = Convert.ToInt32(result.Metadata["ConnectionCount"]);
                }
                
                await SaveAsync(config);
                break;
            }
        }
    }

    public async Task DeleteAsync(RestmeObjectId id)
    {
        // Reading through GetByIdAsync makes a missing id a no-op. Saving with a non-empty Id
        // takes the replace path, which also refreshes UpdatedAt.
        var configuration = await GetByIdAsync(id);
        if (configuration != null)
        {
            configuration.Status = EntityStatus.Deleted;
            await SaveAsync(configuration);
        }
    }
}
