/*
 * Looks up site routes in DbCentre: one route by site and URL expression, or a page of a site's
 * routes with optional URL and product filters.
 */
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites
{
    public class SiteRouteRepository : DataRepository
    {
        public SiteRouteRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<SiteRoute> GetSiteRouteAsync(SiteRouteQuery query)
        {
            // Both fields are always put in the filter, so a null UrlExpression is matched as a
            // value rather than dropped.
            var dbQuery = new Dictionary<string, object>
            {
                ["siteId"] = query.SiteId,
                ["urlExpression"] = query.UrlExpression
            };

            return await this.DbCentre.SiteRoutes.Query(dbQuery)
                .FirstOrDefaultAsync();
        }

        public async Task<SiteRouteCollection> GetSiteRoutesAsync(SiteRouteQuery query)
        {
            var dbQuery = new Dictionary<string, object>
            {
                ["siteId"] = query.SiteId
            };
            // Unlike the single lookup, an empty URL expression here means no URL filter.
            if (StringExtensions.IsNotNullOrEmpty(query.UrlExpression))
                dbQuery["urlExpression"] = query.UrlExpression;
            if (query.ProductId > 0)
                dbQuery["productId"] = query.ProductId;
            // Without a caller sort, routes come highest Id first.
            var sorts = StringExtensions.IsNotNullOrEmpty(query.Sort) ? query.Sort : "Id desc";
            var siteRoutes = await this.DbCentre.SiteRoutes.Query(dbQuery)
                .Sort(sorts)
                .Skip(query.PageIndex * query.PageSize)
                .Limit(query.PageSize)
                .ToListAsync();

            var collection = new SiteRouteCollection();
            collection.AddRange(siteRoutes);
            return collection;
        }
    }
}
