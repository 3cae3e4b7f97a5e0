/*
 * Stores, looks up, updates, deletes and releases quarantined messages in a document collection.
 * Each method builds a fresh query from the inherited DbCentre, and no state is kept between
 * calls. ReleaseAsync relies on GetByIdAsync to confirm the record exists, then keeps the document
 * and only changes its release fields. CreateAsync passes exceptions to the caller, while every
 * other method, ReleaseAsync included, catches them and answers null, false or an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorroZo.Common.Obelisk.Quarantine;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Obelisk.Quarantine;

public class QuarantineRepository : DataRepository
{
    public QuarantineRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<QuarantineMessage> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<QuarantineMessage>(DbCentre.GetCollection<QuarantineMessage>());
            // Compares the string form of the stored id with id; null means either no match or a
            // failed query.
            return await mongoQuery.Query(q => q.Id.ToString() == id).FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<IEnumerable<QuarantineMessage>> GetByUserIdAsync(string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<QuarantineMessage>(DbCentre.GetCollection<QuarantineMessage>());
            // Collects every record for the user into a list, so an unknown user yields an empty
            // list.
            return await mongoQuery.Query(q => q.UserId.ToString() == userId)
                .ToListAsync();
        }
        catch (Exception)
        {
            return Enumerable.Empty<QuarantineMessage>();
        }
    }

    public async Task<IEnumerable<QuarantineMessage>> GetByReasonAsync(string reason,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<QuarantineMessage>(DbCentre.GetCollection<QuarantineMessage>());
            // Reason must match exactly, because it is compared as stored without any
            // normalisation.
            return await mongoQuery.Query(q => q.Reason == reason)
                .ToListAsync();
        }
        catch (Exception)
        {
            return Enumerable.Empty<QuarantineMessage>();
        }
    }

    public async Task<string> CreateAsync(QuarantineMessage quarantineMessage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<QuarantineMessage>(DbCentre.GetCollection<QuarantineMessage>());
            var result = await mongoQuery.InsertOneAsync(quarantineMessage);
            // The new document's id comes back as a string, ready for GetByIdAsync, DeleteAsync
            // and ReleaseAsync.
            return result.Id.ToString();
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<bool> UpdateAsync(QuarantineMessage quarantineMessage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the reason and the modification time are rewritten; other fields, including
            // is_active and released_at, stay as stored.
            var updateDefinition = new Dictionary<string, object>
            {
                { "reason", quarantineMessage.Reason },
                { "modified_on_utc", DateTime.UtcNow }
            };

            var mongoQuery = new MongoQuery<QuarantineMessage>(DbCentre.GetCollection<QuarantineMessage>());
            // Id is compared directly, so the passed object must carry the id of an existing
            // record.
            var result = await mongoQuery.Query(q => q.Id == quarantineMessage.Id)
                .UpdateOneAsync(updateDefinition);
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<QuarantineMessage>(DbCentre.GetCollection<QuarantineMessage>());
            var result = await mongoQuery.Query(q => q.Id.ToString() == id).DeleteOneAsync();
            // True only if a record was removed; unlike ReleaseAsync, this discards the record
            // entirely.
            return result.DeletedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> ReleaseAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // The lookup turns a missing id into false before any update runs. GetByIdAsync also
            // yields null on error, so that case returns false too.
            var quarantine = await GetByIdAsync(id);
            if (quarantine == null)
                return false;

            // Release marks the record inactive and stamps both times. Each time comes from a
            // separate UtcNow read, so the two can differ slightly.
            var updateDefinition = new Dictionary<string, object>
            {
                { "is_active", false },
                { "released_at", DateTime.UtcNow },
                { "modified_on_utc", DateTime.UtcNow }
            };

            var mongoQuery = new MongoQuery<QuarantineMessage>(DbCentre.GetCollection<QuarantineMessage>());
            var result = await mongoQuery.Query(q => q.Id.ToString() == id)
                .UpdateOneAsync(updateDefinition);
            // True only when the update changed the stored document; a failed update also ends as
            // false through the catch.
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
