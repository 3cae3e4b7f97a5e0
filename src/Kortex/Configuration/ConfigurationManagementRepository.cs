/*
 * Reads and writes neuron configuration documents in MongoDB, keyed by neuron id and environment.
 * Every read filters on isActive, so a deactivated configuration vanishes from all lookups, the
 * version lookup included. DeactivateConfigurationAsync and GetLatestVersionAsync both reuse
 * GetConfigurationAsync to find the one document they act on.
 */
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Restme.MongoDb.DB;

namespace TorroZo.Data.Repositories.Kortex.Configuration;

public class ConfigurationManagementRepository : DataRepository, IOEliteDataRepository
{
    public ConfigurationManagementRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Gets the active configuration for a specific neuron and environment
    /// </summary>
    public async Task<NeuronConfiguration?> GetConfigurationAsync(string neuronId, string environment)
    {
        // All three keys must match; if several active documents share neuron and environment,
        // FirstOrDefaultAsync returns one of them, or null when none match.
        var filter = new Dictionary<string, object>
        {
            { "neuronId", neuronId },
            { "environment", environment },
            { "isActive", true }
        };

        return await DbCentre.NeuronConfigurations.Query(filter)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets all active configurations for a specific neuron
    /// </summary>
    public async Task<List<NeuronConfiguration>> GetConfigurationsByNeuronAsync(string neuronId)
    {
        var filter = new Dictionary<string, object>
        {
            { "neuronId", neuronId },
            { "isActive", true }
        };

        return await DbCentre.NeuronConfigurations.Query(filter)
            .ToListAsync();
    }

    /// <summary>
    /// Gets all active configurations for a specific environment
    /// </summary>
    public async Task<List<NeuronConfiguration>> GetConfigurationsByEnvironmentAsync(string environment)
    {
        var filter = new Dictionary<string, object>
        {
            { "environment", environment },
            { "isActive", true }
        };

        return await DbCentre.NeuronConfigurations.Query(filter)
            .ToListAsync();
    }

    /// <summary>
    /// Saves or updates a configuration
    /// </summary>
    public async Task<NeuronConfiguration> SaveConfigurationAsync(NeuronConfiguration configuration)
    {
        // Timestamp and version are overwritten on every call, so a caller comparing versions sees
        // a change after any save, even one that changed nothing else.
        configuration.LastUpdated = DateTime.UtcNow;
        // The N format gives 32 hex digits without hyphens, and the range keeps the first 8, so
        // each save gets a random 8-character version.
        configuration.Version = Guid.NewGuid().ToString("N")[..8]; // Generate version string

        // A new document gets its id here so the upsert filter has an id to match; with IsUpsert
        // an unmatched id is inserted rather than skipped.
        if (configuration.Id.IsEmpty)
        {
            configuration.Id = DbObjectId.NewId();
        }

        var collection = DbCentre.GetCollection<NeuronConfiguration>();
        await collection.ReplaceOneAsync(
            c => c.Id == configuration.Id,
            configuration,
            new ReplaceOptions { IsUpsert = true });

        return configuration;
    }

    /// <summary>
    /// Deactivates a configuration
    /// </summary>
    public async Task<bool> DeactivateConfigurationAsync(string neuronId, string environment)
    {
        // Only an active document can be found, so a second call for the same pair returns false.
        var config = await GetConfigurationAsync(neuronId, environment);
        if (config is not null)
        {
            config.IsActive = false;
            config.LastUpdated = DateTime.UtcNow;

            var collection = DbCentre.GetCollection<NeuronConfiguration>();
            await collection.ReplaceOneAsync(c => c.Id == config.Id, config);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets the latest version string for configuration change tracking
    /// </summary>
    public async Task<string> GetLatestVersionAsync(string neuronId, string environment)
    {
        // An empty string means no active configuration exists, including one that was
        // deactivated.
        var config = await GetConfigurationAsync(neuronId, environment);
        return config?.Version ?? string.Empty;
    }
}
