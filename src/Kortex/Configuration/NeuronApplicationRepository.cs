/*
 * Reads and writes application records in the NeuronApplications collection through the base
 * repository's DbCentre. Every read here filters on an active flag, so inactive records are never
 * returned, and UpdateLastAccessedAsync reads through GetNeuronAsync before it writes. Writes
 * replace the whole document matched by Id, with upsert enabled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Data.Repositories.Kortex.Configuration;

public class NeuronApplicationRepository : DataRepository, IOEliteDataRepository
{
    public NeuronApplicationRepository(OeCore oeCore) : base(oeCore)
    { }

    public async Task<NeuronApplication?> GetNeuronAsync(string neuronId)
    {
        // Both fields must match; when several active records share a neuronId, whichever the
        // query returns first is used.
        var filter = new Dictionary<string, object>
                     {
                         { "neuronId", neuronId },
                         { "isActive", true }
                     };
        return await DbCentre.NeuronApplications.Query(filter).FirstOrDefaultAsync();
    }

    public async Task<NeuronApplication?> GetNeuronByClientIdAsync(string clientId)
    {
        var filter = new Dictionary<string, object>
                     {
                         { "clientId", clientId },
                         { "isActive", true }
                     };
        return await DbCentre.NeuronApplications.Query(filter).FirstOrDefaultAsync();
    }

    public async Task<List<NeuronApplication>> GetAllActiveNeuronsAsync()
    {
        var filter = new Dictionary<string, object>
                     {
                         { "isActive", true }
                     };
        return await DbCentre.NeuronApplications.Query(filter)
                             .ToListAsync();
    }

    public async Task UpdateLastAccessedAsync(string neuronId)
    {
        var neuron = await GetNeuronAsync(neuronId);
        // An unknown or inactive id is skipped without writing a timestamp or raising an error.
        if (neuron == null)
            return;

        neuron.LastAccessed = DateTime.UtcNow;
        // The whole fetched document is written back, so changes stored by others between the read
        // and this replace are lost.
        await DbCentre.GetCollection<NeuronApplication>()
                      .ReplaceOneAsync(n => n.Id == neuron.Id, neuron,
                                       new ReplaceOptions { IsUpsert = true });
    }

    public async Task<NeuronApplication?> SaveNeuronAsync(NeuronApplication neuron)
    {
        // Whether Id matches or not, one document ends up stored, so the same call both creates
        // and updates; a new application gets a fresh Id.
        if (neuron.Id.IsEmpty)
        {
            neuron.Id = DbObjectId.NewId();
        }
        await DbCentre.GetCollection<NeuronApplication>()
                             .ReplaceOneAsync(n => n.Id == neuron.Id, neuron,
                                              new ReplaceOptions { IsUpsert = true });
        // The caller gets the same instance back, now carrying its assigned Id.
        return neuron;
    }
}
