/*
 * Reads and writes load-balancing configurations, and records health-check results on the targets
 * embedded in them. All writes go through SaveAsync, which inserts a new document or replaces an
 * existing one whole. Both health updates load every active configuration and change the first
 * matching target in memory. They then write that configuration back whole. DeleteAsync marks the
 * status instead of removing the document.
 */
using MongoDB.Driver;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.LoadBalancing;

namespace TorroZo.Data.Repositories.Kortex.LoadBalancing
{
    public class LoadBalancingRepository : DataRepository, IOEliteDataRepository
    {
        public LoadBalancingRepository(OeCore oeCore) : base(oeCore)
        {
        }

        /// <summary>
        /// Matches on Id alone, so a configuration with any status is returned, deleted ones
        /// included.
        /// </summary>
        public async Task<LoadBalancingConfiguration?> GetByIdAsync(DbObjectId id)
        {
            return await DbCentre.LoadBalancingConfigurations.Where(lbc => lbc.Id == id).FetchAsync();
        }

        public async Task<LoadBalancingConfiguration?> GetByZoneIdAsync(DbObjectId zoneId)
        {
            return await DbCentre.LoadBalancingConfigurations.Where(lbc => lbc.ZoneId == zoneId).FetchAsync();
        }

        /// <summary>
        /// Unlike the Id and zone lookups, only an Active configuration matches, so a deleted one
        /// for this domain yields null.
        /// </summary>
        public async Task<LoadBalancingConfiguration?> GetByDomainAsync(string domain)
        {
            return await DbCentre.LoadBalancingConfigurations
                .Where(lbc => lbc.Domain == domain && lbc.Status == EntityStatus.Active)
                .FetchAsync();
        }

        public async Task<List<LoadBalancingConfiguration>> GetActiveConfigurationsAsync()
        {
            return await DbCentre.LoadBalancingConfigurations
                .Where(lbc => lbc.Status == EntityStatus.Active)
                .ToListAsync();
        }

        /// <summary>
        /// An empty Id means a new document, which gets a fresh Id and both timestamps before
        /// insert. Otherwise the stored document with that Id is replaced whole and only UpdatedAt
        /// is refreshed. The replace does not upsert, so an Id with no stored document writes
        /// nothing.
        /// </summary>
        public async Task<LoadBalancingConfiguration> SaveAsync(LoadBalancingConfiguration configuration)
        {
            var collection = DbCentre.GetCollection<LoadBalancingConfiguration>();
            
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
                var filter = Builders<LoadBalancingConfiguration>.Filter.Eq(z => z.Id, configuration.Id);
                await collection.ReplaceOneAsync(filter, configuration);
            }
            return configuration;
        }

        public async Task UpdateTargetHealthAsync(DbObjectId targetId, HealthStatus status, int responseTimeMs)
        {
            // Targets live inside their configuration, so every active configuration is loaded and
            // scanned. A target in an inactive configuration is never updated.
            var configurations = await GetActiveConfigurationsAsync();
            
            foreach (var config in configurations)
            {
                var target = config.Targets.FirstOrDefault(t => t.Id == targetId);
                if (target != null)
                {
                    target.HealthStatus = status;
                    target.ResponseTime.AverageMs = responseTimeMs;
                    target.LastHealthCheck = DateTime.UtcNow;
                    
                    // The loop stops at the first configuration holding the target, so a target Id
                    // present in two configurations is updated only in the first.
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
                // Matches by endpoint host and port rather than Id. The first active configuration
                // holding such a target wins, as in the Id-based overload.
                var target = config.Targets.FirstOrDefault(t => 
                    t.Host == result.Endpoint.Host && t.Port == result.Endpoint.Port);
                
                if (target != null)
                {
                    target.HealthStatus = result.Status;
                    target.ResponseTime.AverageMs = (int)result.ResponseTimeMs;
                    target.LastHealthCheck = result.CheckedAt;
                    
                    // Get metrics from metadata if available
                    if (result.Metadata.ContainsKey("ConnectionCount"))
                    {
                        // Convert.ToInt32 throws if the value cannot be converted, which ends the
                        // update before anything is saved.
                        target.CurrentConnections = Convert.ToInt32(result.Metadata["ConnectionCount"]);
                    }
                    
                    await SaveAsync(config);
                    break;
                }
            }
        }

        /// <summary>
        /// An unknown Id does nothing. Otherwise the document stays stored with status Deleted, and
        /// SaveAsync refreshes its UpdatedAt.
        /// </summary>
        public async Task DeleteAsync(DbObjectId id)
        {
            var configuration = await GetByIdAsync(id);
            if (configuration != null)
            {
                configuration.Status = EntityStatus.Deleted;
                await SaveAsync(configuration);
            }
        }
    }
}
