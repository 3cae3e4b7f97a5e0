/*
 * Reads and writes Price records through the DbCentre.Prices query and the Price collection. Each
 * read takes a check time, either the given one or UTC now, and keeps only prices whose
 * ValidFromUtc–ValidUntilUtc window contains it; both ends are inclusive and a null end is open.
 * The single-price lookup returns the newest match by CreatedOnUtc. The list reads sort by
 * PricePurpose, then newest first. The writes stamp UTC timestamps on the passed object, store it,
 * and return that same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.CoreLibs;
namespace TorroZo.Data.Repositories.Biz.Products;

public class PriceRepository : DataRepository
{
    public PriceRepository(OeCore oeCore) : base(oeCore) { }

    /// <summary>
    /// Gets the current applicable price for a product or variant
    /// </summary>
    public async Task<Price> GetCurrentPriceAsync(
        DbObjectId? productId = null,
        DbObjectId? productVariantId = null,
        PricePurpose pricePurpose = PricePurpose.Default,
        DateTime? validAt = null
    )
    {
        var checkDate = validAt ?? DateTime.UtcNow;

        IMongoQuery<Price> query = DbCentre.Prices;
        // The id filters are added only when given. With neither id, the search spans every
        // product and variant, and the result is the newest price of that purpose across all of
        // them.
        if (productId.HasValue)
            query = query.Where(p => p.ProductId == productId.Value);
        if (productVariantId.HasValue)
            query = query.Where(p => p.ProductVariantId == productVariantId.Value);

        return await query
            .Where(p => p.PricePurpose == pricePurpose)
            .Where(p => (p.ValidFromUtc == null || p.ValidFromUtc <= checkDate) &&
                        (p.ValidUntilUtc == null || p.ValidUntilUtc >= checkDate))
            .OrderByDescending(p => p.CreatedOnUtc)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets all prices for a product
    /// </summary>
    public async Task<List<Price>> GetProductPricesAsync(DbObjectId productId, DateTime? validAt = null)
    {
        var checkDate = validAt ?? DateTime.UtcNow;

        // Unlike GetCurrentPriceAsync, this returns every purpose, grouped by PricePurpose with
        // the newest entry first within each group.
        return await DbCentre.Prices
            .Where(p => p.ProductId == productId)
            .Where(p => p.ValidFromUtc == null || p.ValidFromUtc <= checkDate)
            .Where(p => p.ValidUntilUtc == null || p.ValidUntilUtc >= checkDate)
            .OrderBy(p => p.PricePurpose)
            .ThenByDescending(p => p.CreatedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Gets all prices for a variant
    /// </summary>
    public async Task<List<Price>> GetVariantPricesAsync(DbObjectId variantId, DateTime? validAt = null)
    {
        var checkDate = validAt ?? DateTime.UtcNow;

        return await DbCentre.Prices
            .Where(p => p.ProductVariantId == variantId)
            .Where(p => p.ValidFromUtc == null || p.ValidFromUtc <= checkDate)
            .Where(p => p.ValidUntilUtc == null || p.ValidUntilUtc >= checkDate)
            .OrderBy(p => p.PricePurpose)
            .ThenByDescending(p => p.CreatedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Gets every price valid at the query's time (now when not given), optionally of one product,
    /// variant or purpose; ordered as GetProductPricesAsync orders them
    /// </summary>
    public async Task<PriceCollection> GetPricesAsync(PriceQuery priceQuery)
    {
        var checkDate = priceQuery.ValidAtUtc ?? DateTime.UtcNow;

        IMongoQuery<Price> query = DbCentre.Prices;
        // The `is { }` pattern binds the non-null value, so each null query field leaves that
        // field unconstrained.
        if (priceQuery.ProductId is { } productId)
            query = query.Where(p => p.ProductId == productId);
        if (priceQuery.ProductVariantId is { } productVariantId)
            query = query.Where(p => p.ProductVariantId == productVariantId);
        if (priceQuery.PricePurpose is { } pricePurpose)
            query = query.Where(p => p.PricePurpose == pricePurpose);

        // A null ExpectTotalCount counts as false. A null fetch result is replaced by an empty
        // PriceCollection, so this method does not return null.
        return await query
            .Where(p => p.ValidFromUtc == null || p.ValidFromUtc <= checkDate)
            .Where(p => p.ValidUntilUtc == null || p.ValidUntilUtc >= checkDate)
            .OrderBy(p => p.PricePurpose)
            .ThenByDescending(p => p.CreatedOnUtc)
            .FetchAsync<Price, PriceCollection>(priceQuery.ExpectTotalCount ?? false) ?? new PriceCollection();
    }

    /// <summary>
    /// Creates a new price
    /// </summary>
    public async Task<Price> CreatePriceAsync(Price price)
    {
        // The two timestamps come from separate UtcNow reads, so they can differ slightly.
        price.CreatedOnUtc = DateTime.UtcNow;
        price.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.GetCollection<Price>().InsertOneAsync(price);
        return price;
    }

    /// <summary>
    /// Updates an existing price
    /// </summary>
    public async Task<Price?> UpdatePriceAsync(Price price)
    {
        price.UpdatedOnUtc = DateTime.UtcNow;
        // This replaces the whole stored document whose Id matches. When nothing is modified, for
        // example because no stored price has that Id, the method returns null rather than the
        // price.
        var result = await DbCentre.GetCollection<Price>().ReplaceOneAsync(p => p.Id == price.Id, price);
        return result.ModifiedCount > 0 ? price : null;
    }
}
