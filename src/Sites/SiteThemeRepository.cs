/*
 * Fetches one active site theme by id from DbCentre.
 */
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites
{
    public class SiteThemeRepository : DataRepository
    {
        public SiteThemeRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<SiteTheme> GetSiteThemeAsync(long themeId)
        {
            // Non-positive ids throw before the store is queried.
            if (themeId <= 0)
                throw new ArgumentException("invalid theme id", nameof(themeId));

            // The status filter means an existing but inactive theme gives no result, the same as
            // a missing id.
            var dbQuery = new Dictionary<string, object>
            {
                ["id"] = themeId,
                ["status"] = (int)EntityStatus.Active
            };
            return await this.DbCentre.SiteThemes.Query(dbQuery)
                .FirstOrDefaultAsync();
        }
    }
}
