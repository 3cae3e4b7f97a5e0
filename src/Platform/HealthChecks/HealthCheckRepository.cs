/*
 * Gives health checks two database probes: a merchant count and a product query that exercises
 * filtering, date comparison, sorting and limiting.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Global;
using TorroZo.Common.Platform.Merchants;

namespace TorroZo.Data.Repositories.Platform.HealthChecks;

public class HealthCheckRepository(OeCore oeCore) : DataRepository(oeCore)
{
    public async Task<bool> SelectQueryCheckAsync()
    {
        var count = await DbCentre.Merchants.CountAsync();
        // A count is never negative, so this is true whenever the query completes.
        return count >= 0;
    }

    public async Task<ProductCollection> ComplexQueryCheckAsync()
    {
        // At most 100 active products from the last 30 days, highest id first.
        var products = await DbCentre.Products
            .Where(p => p.Status == WorkflowStatus.Active)
            .Where(p => p.CreatedOnUtc >= DateTime.UtcNow.AddDays(-30))
            .OrderByDescending(p => p.Id)
            .Take(100)
            .ToListAsync();

        return [..products];
    }
}
