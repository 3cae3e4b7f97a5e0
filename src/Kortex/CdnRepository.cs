/*
 * Looks up CDN configurations in the Kortex CDN collection. It can return one active configuration
 * by domain, one by id whatever its status, or all active ones sorted by priority and then domain.
 */
using System.Text.RegularExpressions;
using MongoDB.Driver;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Restme;

namespace TorroZo.Data.Repositories.Kortex;

public class CdnRepository : DataRepository, IOEliteDataRepository
{
    public CdnRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<CdnConfiguration?> GetByDomainAsync(string domain)
    {
        // Matches the whole domain without regard to case. The escaped text is anchored with ^ and
        // $, so "example.com" matches "Example.COM" but not "cdn.example.com", and dots match only
        // literal dots.
        var filter = new Dictionary<string, object>
        {
            ["domain"] = new Dictionary<string, object> { ["$regex"] = domain == null ? null! : "^" + Regex.Escape(domain) + "$", ["$options"] = "i" },
            ["status"] = (int)EntityStatus.Active
        };
        return await DbCentre.KortexCdnConfigurations.Query(filter).FirstOrDefaultAsync();
    }

    public async Task<CdnConfiguration?> GetByIdAsync(RestmeObjectId id)
    {
        var collection = DbCentre.GetCollection<CdnConfiguration>();
        // Filters on id alone, so inactive configurations are returned too.
        var filter = Builders<CdnConfiguration>.Filter.Eq(x => x.Id, id);
        return await collection.Find(filter).FirstOrDefaultAsync();
    }
    
    public async Task<List<CdnConfiguration>> GetActiveConfigurationsAsync()
    {
        var filter = new Dictionary<string, object>
        {
            ["status"] = (int)EntityStatus.Active
        };
        return await DbCentre.KortexCdnConfigurations.Query(filter)
            .Sort("priority ASC, domain ASC")
            .ToListAsync();
    }
}
