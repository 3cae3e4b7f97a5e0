/*
 * Reads and writes DNS zones and their records in MongoDB. Reads return only documents whose
 * status is Active, and deletes are soft: they set the status to Deleted and replace the document,
 * which hides it from every read here. Saves pick insert or replace by whether the Id is empty, so
 * a new entity is marked by leaving its Id unset.
 */
using System.Text.RegularExpressions;
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Restme.MongoDb.DB;

namespace TorroZo.Data.Repositories.Kortex.Dns;

/// <summary>
/// Repository for DNS zone and record data access operations
/// </summary>
public class DnsRepository : DataRepository, IOEliteDataRepository
{
    public DnsRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<List<Zone>> GetActiveZonesAsync()
    {
        var filter = new Dictionary<string, object> { { "status", (int)EntityStatus.Active } };
        return await DbCentre.Zones.Query(filter).ToListAsync();
    }

    public async Task<Zone> GetZoneByNameAsync(string zoneName)
    {
        // Matching is exact but case-insensitive: the escaped name is anchored with ^ and $, so
        // "Example.com" builds ^Example\.com$, which matches "example.com" but not
        // "sub.example.com". A null name becomes ^$.
        var filter = new Dictionary<string, object>
        {
            { "name", new Dictionary<string, object> { { "$regex", $"^{Regex.Escape(zoneName ?? string.Empty)}$" }, { "$options", "i" } } },
            { "status", (int)EntityStatus.Active }
        };
        return await DbCentre.Zones.Query(filter).FirstOrDefaultAsync();
    }

    public async Task<List<DnsRecord>> GetZoneRecordsAsync(DbObjectId zoneId)
    {
        // Records hold the zone id as a string, so the id is converted before comparing; results
        // are ordered by name, then type.
        var filter = new Dictionary<string, object>
        {
            { "zoneId", zoneId.ToString() },
            { "status", (int)EntityStatus.Active }
        };
        return await DbCentre.DnsRecords.Query(filter).Sort("name ASC, type ASC").ToListAsync();
    }

    public async Task<List<DnsRecord>> GetRecordsAsync(DbObjectId zoneId, string name, DnsRecordType type)
    {
        // Same anchored, case-insensitive name match as the zone lookup, narrowed to one record
        // type; several records can share name and type, hence a list.
        var filter = new Dictionary<string, object>
        {
            { "zoneId", zoneId.ToString() },
            { "name", new Dictionary<string, object> { { "$regex", $"^{Regex.Escape(name ?? string.Empty)}$" }, { "$options", "i" } } },
            { "type", (int)type },
            { "status", (int)EntityStatus.Active }
        };
        return await DbCentre.DnsRecords.Query(filter).ToListAsync();
    }

    public async Task<Zone> SaveZoneAsync(Zone zone)
    {
        var collection = DbCentre.GetCollection<Zone>();

        // CreatedAt is set only on insert; the replace writes the whole object, so a caller must
        // keep the stored CreatedAt or it is overwritten. A non-empty Id that matches nothing is
        // not inserted, since the replace has no upsert.
        if (zone.Id.IsEmpty)
        {
            zone.Id = DbObjectId.NewId();
            zone.CreatedAt = DateTime.UtcNow;
            zone.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(zone);
        }
        else
        {
            zone.UpdatedAt = DateTime.UtcNow;
            var filter = global::MongoDB.Driver.Builders<Zone>.Filter.Eq(z => z.Id, zone.Id);
            await collection.ReplaceOneAsync(filter, zone);
        }

        return zone;
    }

    public async Task<DnsRecord> SaveRecordAsync(DnsRecord record)
    {
        var collection = DbCentre.GetCollection<DnsRecord>();

        // Same insert-or-replace rule as SaveZoneAsync.
        if (record.Id.IsEmpty)
        {
            record.Id = DbObjectId.NewId();
            record.CreatedAt = DateTime.UtcNow;
            record.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(record);
        }
        else
        {
            record.UpdatedAt = DateTime.UtcNow;
            var filter = global::MongoDB.Driver.Builders<DnsRecord>.Filter.Eq(r => r.Id, record.Id);
            await collection.ReplaceOneAsync(filter, record);
        }

        return record;
    }

    public async Task DeleteZoneAsync(DbObjectId zoneId)
    {
        var collection = DbCentre.GetCollection<Zone>();
        var filter = global::MongoDB.Driver.Builders<Zone>.Filter.Eq(z => z.Id, zoneId);
        // An unknown id does nothing; a found zone stays in the collection with status Deleted.
        var zone = await collection.Find(filter).FirstOrDefaultAsync();
        if (zone is not null)
        {
            zone.Status = EntityStatus.Deleted;
            zone.UpdatedAt = DateTime.UtcNow;
            await collection.ReplaceOneAsync(filter, zone);
        }
    }

    public async Task DeleteRecordAsync(DbObjectId recordId)
    {
        var collection = DbCentre.GetCollection<DnsRecord>();
        var filter = global::MongoDB.Driver.Builders<DnsRecord>.Filter.Eq(r => r.Id, recordId);
        var record = await collection.Find(filter).FirstOrDefaultAsync();
        if (record is not null)
        {
            record.Status = EntityStatus.Deleted;
            record.UpdatedAt = DateTime.UtcNow;
            await collection.ReplaceOneAsync(filter, record);
        }
    }
}
