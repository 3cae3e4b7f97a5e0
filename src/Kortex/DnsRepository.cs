/*
 * Reads and writes DNS zones and records in the collections reached through DbCentre. Every read
 * method adds an enabled-status condition to its field-name filter, so anything soft-deleted by
 * DeleteZoneAsync or DeleteRecordAsync drops out of later reads. The save methods choose between
 * insert and replace by whether the entity's Id is empty, and set the timestamps themselves.
 */
using System.Text.RegularExpressions;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Interface;

namespace TorroZo.Data.Repositories.Kortex;

public class DnsRepository : DataRepository, IOEliteDataRepository
{
    public DnsRepository(OeCore oeCore) : base(oeCore) { }

    public async Task<List<Zone>> GetActiveZonesAsync()
    {
        var filter = new Dictionary<string, object> {
            { "status", (int)EntityStatus.Enabled }
        };
        
        return await DbCentre.KortexZones.Query(filter).ToListAsync();
    }

    public async Task<Zone> GetZoneByNameAsync(string zoneName)
    {
        // Anchoring with ^ and $ plus the i option gives a whole-name, case-insensitive match:
        // "Example.COM" finds "example.com". Regex.Escape keeps the dot literal, so "exampleXcom"
        // does not match. A null name is escaped as an empty string.
        var filter = new Dictionary<string, object> {
            { "name", new Dictionary<string, object> { 
                { "$regex", $"^{Regex.Escape(zoneName ?? string.Empty)}$" }, 
                { "$options", "i" } 
            }},
            { "status", (int)EntityStatus.Enabled }
        };
        
        return await DbCentre.KortexZones.Query(filter).FirstOrDefaultAsync();
    }

    public async Task<List<DnsRecord>> GetZoneRecordsAsync(RestmeObjectId zoneId)
    {
        // The zone id is compared in its string form, so stored records match only if their zoneId
        // holds that same string.
        var filter = new Dictionary<string, object> {
            { "zoneId", zoneId.ToString() },
            { "status", (int)EntityStatus.Enabled }
        };
        
        // Results are ordered by name, then by type within the same name.
        return await DbCentre.KortexDnsRecords.Query(filter)
            .Sort("name ASC, type ASC")
            .ToListAsync();
    }

    public async Task<List<DnsRecord>> GetRecordsAsync(RestmeObjectId zoneId, string name, DnsRecordType type)
    {
        // Uses the same whole-name, case-insensitive rule as GetZoneByNameAsync, so "WWW" and
        // "www" return the same records of the given type in the zone.
        var filter = new Dictionary<string, object> {
            { "zoneId", zoneId.ToString() },
            { "name", new Dictionary<string, object> { 
                { "$regex", $"^{Regex.Escape(name ?? string.Empty)}$" }, 
                { "$options", "i" } 
            }},
            { "type", (int)type },
            { "status", (int)EntityStatus.Enabled }
        };
        
        return await DbCentre.KortexDnsRecords.Query(filter).ToListAsync();
    }

    public async Task<Zone> SaveZoneAsync(Zone zone)
    {
        var collection = DbCentre.GetCollection<Zone>();
        
        // An empty Id marks a new zone, which gets a fresh id and matching creation and update
        // times before insertion. Otherwise the stored document with that Id is replaced whole,
        // with only UpdatedAt refreshed, and the same mutated object is returned.
        if (zone.Id.IsEmpty)
        {
            zone.Id = RestmeObjectId.NewId();
            zone.CreatedAt = DateTime.UtcNow;
            zone.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(zone);
        }
        else
        {
            zone.UpdatedAt = DateTime.UtcNow;
            var filter = Builders<Zone>.Filter.Eq(z => z.Id, zone.Id);
            await collection.ReplaceOneAsync(filter, zone);
        }
        
        return zone;
    }

    public async Task<DnsRecord> SaveRecordAsync(DnsRecord record)
    {
        var collection = DbCentre.GetCollection<DnsRecord>();
        
        // Follows the same insert-or-replace rule as SaveZoneAsync.
        if (record.Id.IsEmpty)
        {
            record.Id = RestmeObjectId.NewId();
            record.CreatedAt = DateTime.UtcNow;
            record.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(record);
        }
        else
        {
            record.UpdatedAt = DateTime.UtcNow;
            var filter = Builders<DnsRecord>.Filter.Eq(r => r.Id, record.Id);
            await collection.ReplaceOneAsync(filter, record);
        }
        
        return record;
    }

    public async Task DeleteZoneAsync(RestmeObjectId zoneId)
    {
        // Soft delete - just mark as deleted
        var collection = DbCentre.GetCollection<Zone>();
        var filter = Builders<Zone>.Filter.Eq(z => z.Id, zoneId);
        // Loading the zone first lets the replace write every other field back unchanged. An
        // unknown id leaves the database untouched.
        var zone = await collection.Find(filter).FirstOrDefaultAsync();
        if (zone != null)
        {
            zone.Status = EntityStatus.Deleted;
            zone.UpdatedAt = DateTime.UtcNow;
            await collection.ReplaceOneAsync(filter, zone);
        }
    }

    public async Task DeleteRecordAsync(RestmeObjectId recordId)
    {
        // Soft delete - just mark as deleted
        var collection = DbCentre.GetCollection<DnsRecord>();
        var filter = Builders<DnsRecord>.Filter.Eq(r => r.Id, recordId);
        // Uses the same read-then-replace soft delete as zones, and an unknown record id is
        // ignored.
        var record = await collection.Find(filter).FirstOrDefaultAsync();
        if (record != null)
        {
            record.Status = EntityStatus.Deleted;
            record.UpdatedAt = DateTime.UtcNow;
            await collection.ReplaceOneAsync(filter, record);
        }
    }
}
