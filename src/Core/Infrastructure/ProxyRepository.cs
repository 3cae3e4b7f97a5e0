/*
 * Reads and writes proxy configurations in a document collection and looks them up by id, by
 * domain and path, by active status, or by whether they need a sync. Lookups build field-to-value
 * dictionaries that go to DbCentre.KortexProxyConfigurations.Query. CreateAsync, UpdateAsync and
 * DeleteAsync all go through SaveAsync, which inserts or replaces depending on whether the Id is
 * empty. Deleting only sets the status to Disabled, so the document stays stored but drops out of
 * every query here that filters on Active status.
 */
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Global;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson.Serialization.Attributes;

namespace TorroZo.Data.Repositories.Core.Infrastructure
{
    public class ProxyRepository: DataRepository, IOEliteDataRepository
    {
        public ProxyRepository(OeCore oeCore):base(oeCore)
        {
        }

        /// <summary>
        /// Filters on domain and Active status in the database, then matches the path in memory.
        /// Only the first routing rule of each configuration is tested, as a plain prefix of the
        /// path. A missing rule or a null pattern becomes "", which is a prefix of every path, so
        /// that configuration matches anything. With overlapping prefixes such as "/api" and
        /// "/api/v2", the result for "/api/v2/x" is whichever configuration the query returned
        /// first, not the longest match.
        /// </summary>
        public async Task<ProxyConfiguration?> GetByDomainAndPathAsync(string domain, string path)
        {
            var filter = new Dictionary<string, object>
            {
                ["domain"] = domain,
                ["status"] = EntityStatus.Active
            };

            var configs = await DbCentre.KortexProxyConfigurations.Query(filter).ToListAsync();
            
            // Find matching config based on path
            return configs.FirstOrDefault(p => 
                path.StartsWith(p.RoutingRules.FirstOrDefault()?.PathPattern ?? ""));
        }

        public async Task<ProxyConfiguration?> GetByIdAsync(DbObjectId id)
        {
            var filter = new Dictionary<string, object> { ["_id"] = id };
            return await DbCentre.KortexProxyConfigurations.Query(filter).FirstOrDefaultAsync();
        }

        public async Task<List<ProxyConfiguration>> GetActiveConfigurationsAsync()
        {
            var filter = new Dictionary<string, object>
            {
                ["status"] = EntityStatus.Active
            };

            return await DbCentre.KortexProxyConfigurations.Query(filter).ToListAsync();
        }

        public async Task<ProxyConfiguration> SaveAsync(ProxyConfiguration configuration)
        {
            var collection = DbCentre.GetCollection<ProxyConfiguration>();
            
            // An empty Id marks a new configuration: it gets a fresh id and both timestamps before
            // it is inserted.
            if (configuration.Id.IsEmpty)
            {
                configuration.Id = DbObjectId.NewId();
                configuration.CreatedAt = DateTime.UtcNow;
                configuration.UpdatedAt = DateTime.UtcNow;
                await collection.InsertOneAsync(configuration);
            }
            else
            {
                // Replaces the whole stored document matched by Id, so CreatedAt is written back
                // with whatever value the passed object holds. Without upsert, an id that matches
                // no document changes nothing, yet the configuration is still returned.
                configuration.UpdatedAt = DateTime.UtcNow;
                var filter = Builders<ProxyConfiguration>.Filter.Eq(z=>z.Id, configuration.Id);
                await collection.ReplaceOneAsync(filter, configuration);
            }

            return configuration;
        }

        public async Task<ProxyConfiguration> CreateAsync(ProxyConfiguration configuration)
        {
            return await SaveAsync(configuration);
        }

        public async Task<ProxyConfiguration?> UpdateAsync(ProxyConfiguration configuration)
        {
            return await SaveAsync(configuration);
        }

        /// <summary>
        /// A soft delete. An unknown id is ignored, and a found one also gets a refreshed UpdatedAt
        /// through SaveAsync.
        /// </summary>
        public async Task DeleteAsync(DbObjectId id)
        {
            var config = await GetByIdAsync(id);
            if (config != null)
            {
                config.Status = EntityStatus.Disabled;
                await SaveAsync(config);
            }
        }

        public async Task<IEnumerable<ProxyConfiguration>> GetPendingUpdatesAsync()
        {
            try
            {
                // Active configurations qualify if they are flagged pendingUpdate, last synced
                // more than five minutes ago, or never synced at all. For example, one synced six
                // minutes ago qualifies, and one synced four minutes ago qualifies only if it is
                // flagged.
                var filter = new Dictionary<string, object>
                {
                    ["status"] = EntityStatus.Active,
                    ["$or"] = new[]
                    {
                        new Dictionary<string, object> { ["pendingUpdate"] = true },
                        new Dictionary<string, object> { 
                            ["lastSyncedAt"] = new Dictionary<string, object> { 
                                ["$lt"] = DateTime.UtcNow.AddMinutes(-5)
                            }
                        },
                        new Dictionary<string, object> { 
                            ["lastSyncedAt"] = new Dictionary<string, object> { 
                                ["$exists"] = false 
                            }
                        }
                    }
                };

                return await DbCentre.KortexProxyConfigurations.Query(filter).ToListAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
