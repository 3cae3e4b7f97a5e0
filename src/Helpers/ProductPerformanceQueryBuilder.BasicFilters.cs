using TorroZo.Common.Biz.Products;
using TorroZo.Common.Websites;

namespace TorroZo.Data.Repositories.Helpers;

public partial class ProductPerformanceQueryBuilder
{
    /// <summary>
    /// The filters of the simple path, which reads performance records alone: the owner merchant,
    /// the sales channel and the website (a key under the record's per-channel and per-website
    /// figures), then the page. Filters on product fields (dates, prices) need the joined path.
    /// </summary>
    private IMongoQuery<ProductPerformance> ApplyBasicFilters(IMongoQuery<ProductPerformance> dbQuery, ProductQuery query)
    {
        if (query.OwnerMerchantId.IsNotNullOrEmpty())
        {
            var merchantId = query.OwnerMerchantId!.Value;
            dbQuery = dbQuery.Where(pp => pp.OwnerMerchantId == merchantId);
        }

        if (query.SalesChannelId.IsNotNullOrEmpty())
        {
            var channelKey = query.SalesChannelId!.Value.ToString();
            dbQuery = dbQuery.Where(pp => pp.SalesChannelPerformances.ContainsKey(channelKey));
        }

        if (query is SiteProductQuery siteQuery && siteQuery.WebsiteId.IsNotNullOrEmpty())
        {
            var websiteKey = siteQuery.WebsiteId!.Value.ToString();
            dbQuery = dbQuery.Where(pp => pp.WebsitePerformances.ContainsKey(websiteKey));
        }

        // Paged as the joined path is: PageIndex is zero-based, and PageSize 0 or less returns every row.
        if (query.PageSize > 0)
            dbQuery = dbQuery.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);

        return dbQuery;
    }
}
