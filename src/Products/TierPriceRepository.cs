/*
 * Builds a MongoDB filter from a tier price query and returns one page of tier prices. Optional
 * filters for price purposes, product, variant and price group are added only when supplied.
 * Status defaults to active. An ordering quantity keeps only tiers whose quantity range contains
 * it. Results are sorted by variant descending, then by minimum order quantity ascending, before
 * paging.
 */
using MongoDB.Driver;
using TorroZo.Common.Products;

namespace TorroZo.Data.Repositories.Products;

public class TierPriceRepository : DataRepository
{
    public TierPriceRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<TierPriceCollection> GetTierPricesAsync(TierPriceQuery tierPriceQuery)
    {
        var conditions = new Dictionary<string, object>();
        // Each listed purpose is compared as its integer value through $in.
        if (tierPriceQuery.PricePurposes is { Length: > 0 })
        {
            conditions["pricePurpose"] = new Dictionary<string, object>()
            {
                ["$in"] = tierPriceQuery.PricePurposes.Select(c => (int)c).ToArray()
            };
        }

        // Null or empty Statuses restricts results to active tier prices.
        if (tierPriceQuery.Statuses is { Length: > 0 })
        {
            conditions["status"] = new Dictionary<string, object>()
            {
                ["$in"] = tierPriceQuery.Statuses.Select(c => (int)c).ToArray()
            };
        }
        else
        {
            conditions["status"] = (int)(EntityStatus.Active);
        }

        // GetValueOrDefault turns a null id into 0, so null and non-positive ids both leave the
        // field unfiltered.
        if (tierPriceQuery.ProductId.GetValueOrDefault() > 0)
        {
            conditions["productId"] = tierPriceQuery.ProductId;
        }

        if (tierPriceQuery.ProductVariantId.GetValueOrDefault() > 0)
        {
            conditions["productVariantId"] = tierPriceQuery.ProductVariantId;
        }

        if (tierPriceQuery.PriceGroupId.GetValueOrDefault() > 0)
        {
            conditions["tierPriceGroupId"] = tierPriceQuery.PriceGroupId;
        }

        // A quantity of 15 matches a tier with minimum 10 and maximum 20 but not one spanning 20
        // to 50; both bounds are inclusive.
        if (tierPriceQuery.OrderingQuantity.GetValueOrDefault() > 0)
        {
            conditions["$and"] = new Dictionary<string, object>[]
            {
                new Dictionary<string, object>()
                {
                    ["minimumOrderQuantity"] = new Dictionary<string, object>()
                    {
                        ["$lte"] = tierPriceQuery.OrderingQuantity
                    }
                },
                new Dictionary<string, object>()
                {
                    ["maximumOrderQuantity"] = new Dictionary<string, object>()
                    {
                        ["$gte"] = tierPriceQuery.OrderingQuantity
                    }
                }
            };
        }

        // Sorting before Skip keeps pages stable: PageIndex 1 with PageSize 50 returns sorted
        // items 51 to 100.
        var tierPrices = await DbCentre.TierPrices
            .Query(conditions)
            .Sort("productVariantId desc, MinimumOrderQuantity asc")
            .Skip(tierPriceQuery.PageIndex * tierPriceQuery.PageSize)
            .Limit(tierPriceQuery.PageSize)
            .ToListAsync();
        var collection = new TierPriceCollection();
        collection.AddRange(tierPrices);
        return collection;
    }
}
