/*
 * Runs two probe queries against the database: an unfiltered count of accounts, and a filtered,
 * sorted, capped product query.
 */
using MongoDB.Driver;
using TorroZo.Common.Products;

namespace TorroZo.Data.Repositories.Platform;

public class HealthCheckRepository : DataRepository
{
    public HealthCheckRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<bool> SelectQueryCheckAsync()
    {
        var conditions = new Dictionary<string, object>();
        // Empty conditions match every account, and a count cannot be negative, so this returns
        // true whenever the query completes; a failing query surfaces as an exception.
        var count = await DbCentre.Accounts.Query(conditions).CountAsync();
        return count >= 0;
    }

    public async Task<ProductCollection> ComplexQueryCheckAsync()
    {
        // Selects active products created in the last 30 days, newest Id first, at most 100.
        var conditions = new Dictionary<string, object>()
        {
            ["status"] = (int)EntityStatus.Active,
            ["createdOnUtc"] = new Dictionary<string, object>()
            {
                ["$gte"] = DateTime.UtcNow.AddDays(-30)
            }
        };

        var products = await DbCentre.Products
            .Query(conditions)
            .Sort("Id desc")
            .Skip(0)
            .Limit(100)
            .ToListAsync();

        var collection = new ProductCollection();
        collection.AddRange(products);
        return collection;
    }
}
