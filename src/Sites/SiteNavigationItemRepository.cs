/*
 * Returns a page of navigation items from DbCentre. Items are filtered by status and optionally by
 * site and language, then ordered by sortOrder and newest id.
 */
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites
{
    public class SiteNavigationItemRepository : DataRepository
    {
        public SiteNavigationItemRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<OSiteNavigationItemCollection> GetSiteNavigationItemsAsync(OSiteNavigationItemQuery query)
        {
            // Status is always filtered: a null Status means Active, so other statuses appear only
            // when asked for explicitly.
            var dbQuery = new Dictionary<string, object>
            {
                ["status"] = query.Status.HasValue ? (int)query.Status.Value : (int)EntityStatus.Active,
            };

            if (query.SiteId > 0)
            {
                // The site id is matched against the store's entityId field.
                dbQuery["entityId"] = query.SiteId;
            }

            if (query.LanguageId > 0)
            {
                dbQuery["languageId"] = query.LanguageId;
            }

            // Items with equal sortOrder are ordered by id descending, which gives each page a
            // fixed order.
            var siteNavigationItems = await this.DbCentre.SiteNavigationItems.Query(dbQuery)
                .Sort("sortOrder asc, id desc")
                .Skip(query.PageIndex * query.PageSize)
                .Limit(query.PageSize)
                .ToListAsync();
            var serviceCollection = new OSiteNavigationItemCollection();
            serviceCollection.AddRange(siteNavigationItems);
            return serviceCollection;
        }
    }
}
