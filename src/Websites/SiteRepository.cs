using TorroZo.Common.Websites;
using TorroZo.Restme.MongoDb;

// ReSharper disable once CheckNamespace

namespace TorroZo.Data.Repositories.Websites;

public class SiteRepository : DataRepository
{
    public SiteRepository(OeCore oeCore) : base(oeCore)
    {
    }


    public async Task<Website> GetSiteByFqdnAsync(string fqdn)
    {
        // Null or empty fails fast; a valid name is lowercased and trimmed, as stored names are.
        if (fqdn.IsNullOrEmpty())
        {
            throw new ArgumentNullException("fqdn");
        }
        fqdn = fqdn.ToLower().Trim();
        return await DbCentre.Websites.Where(w => w.DefaultDomainName == fqdn).FirstOrDefaultAsync();
    }
}
