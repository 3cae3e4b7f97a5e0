/*
 * Reads sales channels from DbCentre through the base DataRepository, either one by id or a page
 * filtered by owning merchant and ordered by name. The list method chains filter, ordering and
 * paging onto one query before awaiting ToListAsync.
 */
using TorroZo.Common;
using TorroZo.Common.Biz.Sales;
using TorroZo.Common.Biz.Shared;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Sales;

public class SalesChannelRepository : DataRepository
{
    public SalesChannelRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<SalesChannel> GetSalesChannelAsync(DbObjectId salesChannelId)
    {
        return await DbCentre.SalesChannels
           .Where(sc => sc.Id == salesChannelId)
           .FetchAsync();
    }

    public async Task<SalesChannelCollection> GetSalesChannelsAsync(SalesChannelQuery salesChannelQuery)
    {
        var salesChannelList = DbCentre.SalesChannels;
        // A null or empty merchant id leaves the query unfiltered, so channels of every owner are
        // returned.
        if (salesChannelQuery.MerchantId.IsNotNullOrEmpty())
        {
            salesChannelList = salesChannelList
               .Where(sc => sc.OwnerMerchantId == salesChannelQuery.MerchantId);
        }

        // Handle sorting with fallback to default
        var sort = salesChannelQuery.Sort.IsNullOrEmpty() ? "name asc" : salesChannelQuery.Sort;
        // The first space-separated word picks the field, and "desc" anywhere in the string makes
        // it descending, so "name desc" sorts Z to A.
        var sortField = sort.Split(' ')[0];
        var isDescending = sort.Contains("desc");

        if (sortField == "name")
        {
            salesChannelList = isDescending
                ? salesChannelList.OrderByDescending(sc => sc.Name)
                : salesChannelList.OrderBy(sc => sc.Name);
        }
        else
        {
            // Any other field falls back to name ascending, even with "desc".
            salesChannelList = salesChannelList.OrderBy(sc => sc.Name);
        }

        // PageIndex counts from zero: index 2 with size 10 skips 20 channels and takes the next
        // 10.
        var salesChannels = await salesChannelList
          .Skip(salesChannelQuery.PageIndex * salesChannelQuery.PageSize)
          .Take(salesChannelQuery.PageSize)
          .ToListAsync();
        var result = new SalesChannelCollection();
        result.AddRange(salesChannels);
        return result;
    }
}
