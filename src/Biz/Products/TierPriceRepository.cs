/*
 * Narrows the base class's price lookup to tier prices: the query's results are fetched in full,
 * then every non-tier entry is removed from that list.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Products;

public class TierPriceRepository : PriceRepository
{
    public TierPriceRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<PriceCollection> GetTierPricesAsync(PriceQuery priceQuery)
    {
        var prices = await GetPricesAsync(priceQuery);

        prices.RemoveAll(t => t.PriceType != PriceType.Tier);

        return prices;
    }
}
