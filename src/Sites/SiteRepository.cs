/*
 * Finds the site whose default domain name matches a host name, looked up in DbCentre.
 */
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites
{
    public class SiteRepository : DataRepository
    {
        public SiteRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<Site> GetSiteByFqdnAsync(string fqdn)
        {
            if (StringExtensions.IsNullOrEmpty(fqdn))
                throw new ArgumentNullException(nameof(fqdn));

            // A padded, mixed-case host name is reduced to trimmed lower case. It can only match
            // names that are stored in lower case.
            fqdn = fqdn.ToLower().Trim();
            var dbQuery = new Dictionary<string, object>
            {
                ["defaultDomainName"] = fqdn
            };

            return await this.DbCentre.Sites.Query(dbQuery)
                .FirstOrDefaultAsync();
        }
    }
}
