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
        // No query is run; callers always receive null.
        return null;
    }


    /// <summary>
    /// Returns all permalinks configured against a single domain owner
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    public async Task<PermalinkCollection> GetSiteRoutesAsync(PermalinkQuery query)
    {
        // Never null: callers always get an empty collection, whatever the query.
        return new PermalinkCollection();
    }
}
