/*
 * Loads one site content record by id from DbCentre, giving the first match or the default when
 * none matches.
 */
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites
{
    public class SiteContentRepository : DataRepository
    {
        public SiteContentRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<SiteContent> GetSiteContentByIdAsync(long contentId)
        {
            // Ids of zero or below are rejected before any query, with InvalidOperationException
            // rather than an argument exception.
            if (contentId <= 0)
                throw new InvalidOperationException("Invalid site content id");

            var dbQuery = new Dictionary<string, object>
            {
                ["id"] = contentId
            };

            return await this.DbCentre.SiteContents.Query(dbQuery)
                .FirstOrDefaultAsync();
        }
    }
}
