using TorroZo.Common.Websites;
using TorroZo.Restme.MongoDb;

// ReSharper disable once CheckNamespace

namespace TorroZo.Data.Repositories.Websites;

public class SiteRouteRepository : DataRepository
{
    public SiteRouteRepository(OeCore oeCore) : base(oeCore)
    {
    }


    /// <summary>
    /// Returns single permalink based on the query parameters provided
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    public async Task<Permalink> GetSiteRouteAsync(PermalinkQuery query)
    {
        // Both fields are always part of the filter, even when UrlExpression is empty.
        return await DbCentre.Permalinks
            .Where(p => p.SiteId == query.SiteId && p.UrlExpression == query.UrlExpression)
            .FirstOrDefaultAsync();
    }


    /// <summary>
    /// Returns all permalinks configured against a single domain owner
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    public async Task<PermalinkCollection> GetSiteRoutesAsync(PermalinkQuery query)
    {
        // The site id is always filtered on; the URL expression and product only when given.
        var routes = DbCentre.Permalinks.Where(p => p.SiteId == query.SiteId);
        if (StringExtensions.IsNotNullOrEmpty(query.UrlExpression))
            routes = routes.Where(p => p.UrlExpression == query.UrlExpression);
        if (query.ProductId.IsNotNullOrEmpty())
            routes = routes.Where(p => p.ProductId == query.ProductId);
        // The default puts the highest Id first.
        var sorts = StringExtensions.IsNotNullOrEmpty(query.Sort) ? query.Sort : "Id desc";
        var permalinks = await routes
            .Sort(sorts)
            .Skip(query.PageIndex * query.PageSize)
            .Limit(query.PageSize)
            .ToListAsync();

        var collection = new PermalinkCollection();
        collection.AddRange(permalinks);
        return collection;
    }
}
