/*
 * Stores and reads ScheduledScan records in a MongoDB collection, and each method builds a fresh
 * MongoQuery over the collection from DbCentre. The reads, the update and the delete catch every
 * exception and return null, an empty sequence or false, so a caller cannot tell a failure from a
 * record that does not exist. Only CreateAsync lets its errors reach the caller.
 */
using System.Linq.Expressions;
using MongoDB.Bson;
using TorroZo.Common.Global;
using TorroZo.Data.Bson;
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Obelisk.AntiVirus;

namespace TorroZo.Data.Repositories.Obelisk.AntiVirus;

public class ScheduledScanRepository : DataRepository
{
    public ScheduledScanRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<ScheduledScan?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // The stored Id is matched by its string form and the given string is never parsed, so
            // an id with the wrong format finds nothing and returns null.
            return await new MongoQuery<ScheduledScan>(DbCentre.GetCollection<ScheduledScan>())
                .Query(s => s.Id.ToString() == id)
                .FirstOrDefaultAsync();
        }
        catch
        {
            return null;
        }
    }

    public async Task<IEnumerable<ScheduledScan>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<ScheduledScan>(DbCentre.GetCollection<ScheduledScan>())
                .Query(_ => true)
                .ToListAsync();
        }
        catch
        {
            return Enumerable.Empty<ScheduledScan>();
        }
    }

    public async Task<IEnumerable<ScheduledScan>> GetByStatusAsync(string status, CancellationToken cancellationToken = default)
    {
        try
        {
            // Enum.TryParse is case-sensitive here. A numeric string such as "1" also parses even
            // when no member has that value, and an unknown name returns an empty result without
            // running any query.
            if (Enum.TryParse<EntityStatus>(status, out var statusEnum))
            {
                return await new MongoQuery<ScheduledScan>(DbCentre.GetCollection<ScheduledScan>())
                    .Query(s => (int)s.Status == (int)statusEnum)
                    .ToListAsync();
            }
            return Enumerable.Empty<ScheduledScan>();
        }
        catch
        {
            return Enumerable.Empty<ScheduledScan>();
        }
    }

    public async Task<string> CreateAsync(ScheduledScan scheduledScan, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await new MongoQuery<ScheduledScan>(DbCentre.GetCollection<ScheduledScan>())
                .InsertOneAsync(scheduledScan);
            // Returns the string form of the Id on the result of the insert.
            return result.Id.ToString();
        }
        catch (Exception)
        {
            // The bare throw keeps the original stack trace, so insert failures reach the caller.
            throw;
        }
    }

    public async Task<bool> UpdateAsync(ScheduledScan scheduledScan, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only status and the modification time are written, so any other changes on
            // scheduledScan are not saved.
            var updateDict = new Dictionary<string, object>
            {
                ["status"] = scheduledScan.Status,
                ["modified_on_utc"] = DateTime.UtcNow
            };
            var updateResult = await new MongoQuery<ScheduledScan>(DbCentre.GetCollection<ScheduledScan>())
                .Query(s => s.Id == scheduledScan.Id)
                .UpdateOneAsync(updateDict);
            // modified_on_utc always changes, so ModifiedCount is 0 only when no document matched
            // the Id.
            return updateResult.ModifiedCount > 0;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            var deleteResult = await new MongoQuery<ScheduledScan>(DbCentre.GetCollection<ScheduledScan>())
                .Query(s => s.Id.ToString() == id)
                .DeleteOneAsync();
            // Returns false both when no document has that id and when the delete threw.
            return deleteResult.DeletedCount > 0;
        }
        catch
        {
            return false;
        }
    }
}
