/*
 * Seeds tier prices and product variants directly through DbCentre, then checks which rows each
 * query returns and in what order. Tier prices are filtered by product, variant, ordering
 * quantity, status and price purpose. Variants are filtered by barcode or SKU substring, by name
 * keywords and by status.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Repositories.Products;

namespace TorroZo.Data.Repositories.Tests.Products;

public class ProductRepositoriesTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    /// <summary>
    /// Each access creates a new DbCentre over the same core.
    /// </summary>
    private DbCentre Db => new(_core);

    [Fact]
    public async Task TierPricesMatchTheOrderingQuantityInsideTheirRangeSortedByVariantThenQuantity()
    {
        // Each tuple is the variant id, then the minimum and maximum order quantity. tiers[4] is
        // inactive and tiers[5] belongs to product 8.
        var tiers = new[] { (1L, 1, 4), (1L, 5, 10), (2L, 11, 20), (2L, 1, 10) }
            .Select(t => new TierPrice { ProductId = 9, ProductVariantId = t.Item1, MinimumOrderQuantity = t.Item2, MaximumOrderQuantity = t.Item3, Status = EntityStatus.Active })
            .Append(new TierPrice { ProductId = 9, MinimumOrderQuantity = 1, MaximumOrderQuantity = 99, Status = EntityStatus.Inactive })
            .Append(new TierPrice { ProductId = 8, MinimumOrderQuantity = 1, MaximumOrderQuantity = 99, Status = EntityStatus.Active })
            .ToList();
        foreach (var tier in tiers)
            await Db.TierPrices.InsertOneAsync(tier);
        var repository = new TierPriceRepository(_core);

        var all = await repository.GetTierPricesAsync(new TierPriceQuery { ProductId = 9, PageSize = 10 });
        // Only the four active tiers of product 9 come back. Variant 2 comes before variant 1, and
        // within each variant the lower minimum comes first: [3] (1), [2] (11), [0] (1), [1] (5).
        Assert.Equal([tiers[3].Id, tiers[2].Id, tiers[0].Id, tiers[1].Id], all.Select(t => t.Id));
        var forTen = await repository.GetTierPricesAsync(new TierPriceQuery { ProductId = 9, OrderingQuantity = 10, PageSize = 10 });
        // Quantity 10 falls inside [1, 10] of tiers[3] and [5, 10] of tiers[1], so both range ends
        // are inclusive; tiers[0] ends at 4 and tiers[2] starts at 11.
        Assert.Equal([tiers[3].Id, tiers[1].Id], forTen.Select(t => t.Id));
        // Naming Inactive selects the inactive tier even without a product filter. tiers[4] sets
        // no price purpose and still matches Default.
        var inactive = await repository.GetTierPricesAsync(new TierPriceQuery { Statuses = [EntityStatus.Inactive], PricePurposes = [PricePurpose.Default], PageSize = 10 });
        Assert.Equal([tiers[4].Id], inactive.Select(t => t.Id));
        // Filtering by variant alone finds the two variant 2 tiers.
        Assert.Equal(2, (await repository.GetTierPricesAsync(new TierPriceQuery { ProductVariantId = 2, PageSize = 10 })).Count);
    }

    [Fact]
    public async Task VariantsOfAProductAreFoundByBarcodeOrSkuAndName()
    {
        // Each tuple is the barcode, then the SKU, then the name.
        var variants = new[] { ("4006381333931", "RED-S", "Red small"), ("5000112637922", "red-l", "Red large"), ("0012345678905", "BLU-S", "Blue (small)") }
            .Select(v => new ProductVariant { ProductId = 3, Barcode = v.Item1, Sku = v.Item2, Name = v.Item3, Status = EntityStatus.Active })
            .Append(new ProductVariant { ProductId = 3, Sku = "RED-M", Name = "Red medium", Status = EntityStatus.Deleted })
            .Append(new ProductVariant { ProductId = 4, Sku = "RED-S", Name = "Red small", Status = EntityStatus.Active })
            .ToList();
        foreach (var variant in variants)
            await Db.ProductVariants.InsertOneAsync(variant);
        var repository = new ProductVariantRepository(_core);

        // The deleted variant and product 4's variant are excluded by default, leaving 3.
        Assert.Equal(3, (await repository.GetProductVariantsAsync(new ProductVariantQuery { ProductId = 3, PageSize = 10 })).Count);
        var red = await repository.GetProductVariantsAsync(new ProductVariantQuery { ProductId = 3, BarcodeOrSku = "red", PageSize = 10 });
        // "red" matches "RED-S" and "red-l" without regard to case. "RED-M" is deleted, and
        // product 4's "RED-S" belongs to another product.
        Assert.Equal(["Red small", "Red large"], red.Select(v => v.Name));
        var byBarcode = await repository.GetProductVariantsAsync(new ProductVariantQuery { ProductId = 3, BarcodeOrSku = "6381", PageSize = 10 });
        // "6381" appears inside the first barcode only, so barcodes match on substrings.
        Assert.Equal(["Red small"], byBarcode.Select(v => v.Name));
        var byName = await repository.GetProductVariantsAsync(new ProductVariantQuery { ProductId = 3, NameKeywords = "(SMALL)", PageSize = 10 });
        // Only "Blue (small)" matches. Read as a regular expression, "(SMALL)" would also match
        // "Red small", so the parentheses are taken literally and case is ignored.
        Assert.Equal(["Blue (small)"], byName.Select(v => v.Name));
        var deleted = await repository.GetProductVariantsAsync(new ProductVariantQuery { ProductId = 3, Statuses = [EntityStatus.Deleted], PageSize = 10 });
        Assert.Equal(["Red medium"], deleted.Select(v => v.Name));
        // A query with no fields set is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetProductVariantsAsync(new ProductVariantQuery()));
    }
}
