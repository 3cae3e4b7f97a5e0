/*
 * Reads and writes neuron application records. The lookups by neuron id or client id pair the
 * given value with isActive set to true and return the first match, so these methods do not return
 * inactive records. UpdateLastAccessedAsync reuses GetNeuronAsync and then replaces the stored
 * record by its Id. SaveNeuronAsync gives new applications an Id before it upserts them.
 */
using TorroZo.Common.Kortex.Configuration;
using MongoDB.Driver;
using System.Linq;
using System.Linq.Expressions;
using TorroZo.Common.Kortex;

namespace TorroZo.Data.Repositories.Kortex;

public class NeuronApplicationRepository : DataRepository, IOEliteDataRepository
{
    public NeuronApplicationRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<NeuronApplication> GetNeuronAsync(string neuronId)
    {
        var filters = new Dictionary<string, object>
        {
            { "neuronId", neuronId },
            { "isActive", true }
        };
        return await this.DbCentre.KortexNeuronApplications.Query(filters).FirstOrDefaultAsync();
    }

    public async Task<NeuronApplication?> GetNeuronByClientIdAsync(string clientId)
    {
        var filters = new Dictionary<string, object>
        {
            {"clientId", clientId},
            {"isActive", true}
        };
        return await this.DbCentre.KortexNeuronApplications.Query(filters).FirstOrDefaultAsync();
    }    public async Task<List<NeuronApplication>> GetAllActiveNeuronsAsync()
    {
        var filters = new Dictionary<string, object>
        {
            { "isActive", true }
        };
        return await this.DbCentre.KortexNeuronApplications.Query(filters).ToListAsync();
    }

    public async Task UpdateLastAccessedAsync(string neuronId)
    {
        // Only an active record found by neuronId is touched; if none is found, the call does
        // nothing and reports nothing.
        var neuron = await GetNeuronAsync(neuronId);
        if(neuron != null)
        {
            neuron.LastAccessed = DateTime.UtcNow;
            // Writes back the whole loaded document with the new time and no upsert, so a record
            // removed between the read and the write is not recreated.
            await this.DbCentre
                .GetCollection<NeuronApplication>()
                .ReplaceOneAsync(n => n.Id == neuron.Id, neuron);
        }
    }    public async Task<NeuronApplication> SaveNeuronAsync(NeuronApplication neuron)
    {
        // With upsert on, a new application is inserted (with a fresh Id) and an existing one is
        // replaced whole, so fields left unset on the passed object are lost.
        if (neuron.Id.IsEmpty)
        {
            neuron.Id = RestmeObjectId.NewId();
        }
        await this.DbCentre
            .GetCollection<NeuronApplication>()
            .ReplaceOneAsync(n => n.Id == neuron.Id, neuron, new ReplaceOptions { IsUpsert = true });
        return neuron;
    }
}
