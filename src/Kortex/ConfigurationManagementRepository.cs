/*
 * Stores configurations per neuron and environment in the Kortex neuron configuration collection.
 * Lookups only consider records flagged active. Saving stamps a new time and a random version tag,
 * then upserts by id. Deactivation reuses the active lookup, clears the flag and writes the record
 * back, after which that neuron and environment no longer resolve.
 */
using MongoDB.Driver;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Restme;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorroZo.Data.Repositories.Kortex
{
    public class ConfigurationManagementRepository(OeCore oeCore) : DataRepository(oeCore), IOEliteDataRepository
    {
        public async Task<NeuronConfiguration?> GetConfigurationAsync(string neuronId, string environment)
        {
            // If more than one active record matches the neuron and environment,
            // FirstOrDefaultAsync returns just one of them. Deactivation and version lookup then
            // act only on that one.
            var filter = new Dictionary<string, object>
            {
                ["neuronId"] = neuronId,
                ["environment"] = environment,
                ["isActive"] = true
            };
            return await DbCentre.KortexNeuronConfigurations.Query(filter)
                .FirstOrDefaultAsync();
        }

        public async Task<List<NeuronConfiguration>> GetConfigurationsByNeuronAsync(string neuronId)
        {
            var filter = new Dictionary<string, object>
            {
                ["neuronId"] = neuronId,
                ["isActive"] = true
            };
            return await DbCentre.KortexNeuronConfigurations.Query(filter).ToListAsync();
        }

        public async Task<List<NeuronConfiguration>> GetConfigurationsByEnvironmentAsync(string environment)
        {
            var filter = new Dictionary<string, object>
            {
                ["environment"] = environment,
                ["isActive"] = true
            };
            return await DbCentre.KortexNeuronConfigurations.Query(filter).ToListAsync();
        }

        public async Task<NeuronConfiguration> SaveConfigurationAsync(NeuronConfiguration configuration)
        {
            configuration.LastUpdated = DateTime.UtcNow;
            // The version is the first 8 hex digits of a new GUID in N format, such as "9b1c04ef".
            // It is random rather than increasing, so it shows that a save happened but not the
            // order of saves.
            configuration.Version = Guid.NewGuid().ToString("N").Substring(0, 8);

            if (configuration.Id.IsEmpty)
            {
                configuration.Id = RestmeObjectId.NewId();
            }

            var collection = DbCentre.GetCollection<NeuronConfiguration>();
            // Upsert lets the same call both insert a configuration with a newly assigned id and
            // replace one already stored.
            await collection.ReplaceOneAsync(
                c => c.Id == configuration.Id,
                configuration,
                new ReplaceOptions { IsUpsert = true }
            );

            return configuration;
        }

        public async Task<bool> DeactivateConfigurationAsync(string neuronId, string environment)
        {
            var config = await GetConfigurationAsync(neuronId, environment);
            if (config != null)
            {
                // Only the flag and LastUpdated change here; the Version tag from the last save is
                // kept.
                config.IsActive = false;
                config.LastUpdated = DateTime.UtcNow;

                var collection = DbCentre.GetCollection<NeuronConfiguration>();
                await collection.ReplaceOneAsync(
                    c => c.Id == config.Id,
                    config,
                    new ReplaceOptions { IsUpsert = true }
                );
                return true;
            }

            return false;
        }

        public async Task<string> GetLatestVersionAsync(string neuronId, string environment)
        {
            // Returns an empty string when no active configuration exists, including right after
            // DeactivateConfigurationAsync.
            var config = await GetConfigurationAsync(neuronId, environment);
            return config?.Version ?? string.Empty;
        }
    }
}
