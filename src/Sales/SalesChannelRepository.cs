/*
 * Reads sales channels from the DbCentre store, either one by id or a page filtered by account and
 * sorted by name. Each method builds a field-to-value dictionary and passes it to Query.
 */
using TorroZo.Common.Sales;

namespace TorroZo.Data.Repositories.Sales
{
    public class SalesChannelRepository : DataRepository
    {
        public SalesChannelRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<SalesChannel> GetSalesChannelAsync(long salesChannelId)
        {
            var dbQuery = new Dictionary<string, object>
            {
                ["id"] = salesChannelId
            };
            return await this.DbCentre.SalesChannels.Query(dbQuery).FirstOrDefaultAsync();
        }

        public async Task<SalesChannelCollection> GetSalesChannelsAsync(SalesChannelQuery salesChannelQuery)
        {
            var dbQuery = new Dictionary<string, object>();
            // A zero or negative AccountId adds no filter, so channels from every account are
            // returned.
            if (salesChannelQuery.AccountId > 0)
                dbQuery["accountId"] = salesChannelQuery.AccountId;

            // Handle sorting with default fallback
            var sortString = salesChannelQuery.Sort.IsNullOrEmpty() ? "name asc" : salesChannelQuery.Sort;
            var sortParts = sortString.Split(' ');
            var sortField = sortParts[0];
            // The direction comes from "desc" appearing anywhere in the string. For example, "name
            // desc" gives -1 and rebuilds "name desc", while "price desc" applies no sort because
            // only "name" is handled.
            var sortDirection = sortString.Contains("desc") ? -1 : 1;

            var query = this.DbCentre.SalesChannels.Query(dbQuery);

            // Apply sorting after query construction
            if (sortField == "name")
            {
                query = query.Sort(sortField + " " + (sortDirection == -1 ? "desc" : "asc"));
            }

            // PageIndex is zero-based: index 2 with size 20 skips 40 rows.
            var salesChannels = await query
                .Skip(salesChannelQuery.PageIndex * salesChannelQuery.PageSize)
                .Limit(salesChannelQuery.PageSize)
                .ToListAsync();
            var serviceCollection = new SalesChannelCollection();
            serviceCollection.AddRange(salesChannels);
            return serviceCollection;
        }
    }
}
