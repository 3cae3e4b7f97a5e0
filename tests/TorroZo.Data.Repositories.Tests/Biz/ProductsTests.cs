/*
 * Checks product, price, brand, tag and product performance reads, most of them scoped to one
 * merchant. Products are counted, paged and deleted by merchant. Prices drop out once expired.
 * Brands drop out when inactive. Product performances are filtered both on their own fields, such
 * as owner, sales channel and website, and on fields held by the products, such as status,
 * category, price, creation date and sort order. They are also read directly through the query
 * builder.
 */
using TorroZo.Common.Apex.ProductCatalog.Brand.Models;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Directory;
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Biz.Products;
using TorroZo.Data.Repositories.Helpers;

namespace TorroZo.Data.Repositories.Tests.Biz;

public class ProductsTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task ProductsAreSearchedCountedAndDeletedPerMerchant()
    {
        var products = new ProductRepository(_core);
        var category = DbObjectId.NewId();
        var mug = await products.CreateAsync(new Product { OwnerMerchantId = _merchant, Name = "Mug", Sku = "MUG-1", ProductCategoryId = category });
        await products.CreateAsync(new Product { OwnerMerchantId = _merchant, Name = "Big mug", Barcode = "0123", ForceOutOfStock = true });
        await products.CreateAsync(new Product { OwnerMerchantId = _merchant, Name = "Plate", ProductType = ProductType.Digital });
        await products.CreateAsync(new Product { OwnerMerchantId = DbObjectId.NewId(), Name = "Mug" });

        // Descending order puts Mug before Big mug, which fits name order; Plate lacks "ug" and
        // the other merchant's Mug is filtered out.
        Assert.Equal(["Mug", "Big mug"], (await products.SearchAsync(_merchant, "ug", ascending: false)).Select(p => p.Name));
        Assert.Equal(2, await products.CountAsync(_merchant, "ug"));
        // In ascending name order, Big mug, Mug, Plate, skipping one leaves Mug.
        Assert.Equal(["Mug"], (await products.SearchAsync(_merchant, skip: 1, limit: 1)).Select(p => p.Name));
        Assert.Equal(mug.Id, (await products.GetByCategoryIdAsync(category, _merchant)).Single().Id);
        Assert.Equal(mug.Id, (await products.GetProductsAsync(new ProductQuery { OwnerMerchantId = _merchant, ProductIds = [mug.Id] })).Single().Id);

        Assert.True(await products.DeleteAsync(mug.Id, _merchant));
        Assert.Null(await products.GetByIdAsync(mug.Id, _merchant));
    }

    [Fact]
    public async Task TierPricesOfAProductAreTheValidTierPrices()
    {
        var prices = new PriceRepository(_core);
        var product = DbObjectId.NewId();
        // A valid tier price, a tier price that expired yesterday, a standard sale price, and a
        // tier price of another product.
        var tier = await prices.CreatePriceAsync(new Price { ProductId = product, PriceType = PriceType.Tier });
        await prices.CreatePriceAsync(new Price { ProductId = product, PriceType = PriceType.Tier, ValidUntilUtc = DateTime.UtcNow.AddDays(-1) });
        var standard = await prices.CreatePriceAsync(new Price { ProductId = product, PricePurpose = PricePurpose.Sale });
        await prices.CreatePriceAsync(new Price { ProductId = DbObjectId.NewId(), PriceType = PriceType.Tier });

        var tiers = await new TierPriceRepository(_core).GetTierPricesAsync(new PriceQuery { ProductId = product });
        // Only the unexpired tier price of this product is returned.
        Assert.Equal(tier.Id, tiers.Single().Id);
        // The product's price list leaves out the expired tier and keeps creation order.
        Assert.Equal([tier.Id, standard.Id], (await prices.GetProductPricesAsync(product)).Select(p => p.Id));
        Assert.Equal(standard.Id, (await prices.GetCurrentPriceAsync(product, pricePurpose: PricePurpose.Sale)).Id);
        // An empty query still leaves out the expired price: four created, three returned.
        Assert.Equal(3, (await prices.GetPricesAsync(new PriceQuery())).Count);

        // A tier price behind a page's worth of newer standard prices is still found.
        foreach (var _ in Enumerable.Range(0, 20))
            await prices.CreatePriceAsync(new Price { ProductId = product });
        Assert.Equal(tier.Id, (await new TierPriceRepository(_core).GetTierPricesAsync(new PriceQuery { ProductId = product })).Single().Id);
    }

    [Fact]
    public async Task BrandsAndProductTagsAreReadActiveAndByName()
    {
        var brands = new BrandRepository(_core);
        var maker = DbObjectId.NewId();
        var acme = await brands.CreateAsync(new Tag<BrandData> { Name = "Acme", TagData = new BrandData { ManufacturerId = maker } });
        // Zeta shares Acme's manufacturer but is inactive; Beta has no tag data at all.
        await brands.CreateAsync(new Tag<BrandData> { Name = "Zeta", TagData = new BrandData { ManufacturerId = maker }, Status = ObjectStatus.Inactive });
        await brands.CreateAsync(new Tag<BrandData> { Name = "Beta" });

        // Inactive Zeta is left out; the rest come back by name.
        Assert.Equal(["Acme", "Beta"], (await brands.GetBrandsAsync()).Select(b => b.Name));
        // The manufacturer id is passed as a string, and Zeta's inactive status keeps it out here
        // too.
        Assert.Equal(acme!.Id, (await brands.GetBrandsByManufacturerAsync(maker.ToString()))!.Single().Id);
        // A string that does not parse as an id throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => brands.GetBrandsByManufacturerAsync("not-an-id"));
        acme.Name = "Acme Ltd";
        await brands.UpdateAsync(acme);
        Assert.Equal("Acme Ltd", (await brands.GetBrandAsync(acme.Id.ToString()))!.Name);

        var product = DbObjectId.NewId();
        var tags = new DbCentre(_core).GetCollection<Tag<ProductTagData>>();
        await tags.InsertManyAsync([
            new Tag<ProductTagData> { Name = "summer", TagData = new ProductTagData { OwnerEntityId = product } },
            new Tag<ProductTagData> { Name = "autumn", TagData = new ProductTagData { OwnerEntityId = product } },
            new Tag<ProductTagData> { Name = "summer sale" }]);
        var tagRepository = new TagRepository(_core);
        // The product's two tags come back in name order; "summer sale" belongs to no product.
        Assert.Equal(["autumn", "summer"], (await tagRepository.GetProductTagsAsync(new ProductTagQuery { ProductId = product })).Select(t => t.Name));
        // The keyword matches within names, so "summer" and "summer sale" both count.
        Assert.Equal(2, (await tagRepository.GetProductTagsAsync(new ProductTagQuery { NameKeywords = "summer" })).Count);
    }

    [Fact]
    public async Task ProductPerformanceIsReadThroughTheQueryBuilderOnBothPaths()
    {
        var products = new ProductRepository(_core);
        // Cheap is active at 5, Dear is a draft at 50 with a category, and Other belongs to
        // another merchant.
        var cheap = await products.CreateAsync(new Product { OwnerMerchantId = _merchant, Name = "Cheap", StockUnitPrice = 5, Status = WorkflowStatus.Active });
        var category = DbObjectId.NewId();
        var dear = await products.CreateAsync(new Product { OwnerMerchantId = _merchant, Name = "Dear", StockUnitPrice = 50, Status = WorkflowStatus.Draft, ProductCategoryId = category });
        var other = await products.CreateAsync(new Product { OwnerMerchantId = DbObjectId.NewId(), Name = "Other" });
        var channel = DbObjectId.NewId();
        var site = DbObjectId.NewId();
        // Cheap's sales are keyed by the channel id and Dear's by the site id; the channel and
        // website queries find exactly these.
        await new DbCentre(_core).GetCollection<ProductPerformance>().InsertManyAsync([
            new ProductPerformance { OwnerMerchantId = _merchant, ProductId = cheap.Id, SalesCount = 9, SalesChannelPerformances = { [channel.ToString()] = 9 } },
            new ProductPerformance { OwnerMerchantId = _merchant, ProductId = dear.Id, SalesCount = 2, WebsitePerformances = { [site.ToString()] = 2 } },
            new ProductPerformance { OwnerMerchantId = other.OwnerMerchantId, ProductId = other.Id }]);
        var performances = new ProductPerformanceRepository(_core);

        var simple = await performances.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = _merchant, ExpectTotalCount = true, PageSize = 1 });
        // Two performances belong to the merchant; a page of one holds one while the total counts
        // both.
        Assert.Equal((1, 2), (simple.Count, simple.TotalRecordsCount));
        Assert.Equal(cheap.Id, (await performances.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = _merchant, SalesChannelId = channel })).Single().ProductId);
        Assert.Equal(dear.Id, (await performances.GetProductPerformancesAsync(new SiteProductQuery { OwnerMerchantId = _merchant, WebsiteId = site })).Single().ProductId);

        // Other is dropped by the owner filter, and the price sort puts Dear at 50 before Cheap at
        // 5.
        var joined = await performances.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = _merchant, ProductIds = [cheap.Id, dear.Id, other.Id], Sort = "StockUnitPrice desc" });
        Assert.Equal([dear.Id, cheap.Id], joined.Select(p => p.ProductId));
        // With no owner filter, the status filter alone keeps only Cheap, the active product.
        Assert.Equal(cheap.Id, (await performances.GetProductPerformancesAsync(new ProductQuery { Statuses = [WorkflowStatus.Active] })).Single().ProductId);
        Assert.Equal(cheap.Id, (await performances.GetProductPerformancesAsync(new ProductQuery { ProductIds = [cheap.Id, dear.Id], SalesChannelId = channel })).Single().ProductId);
        Assert.Equal(dear.Id, (await performances.GetProductPerformancesAsync(new SiteProductQuery { ProductIds = [cheap.Id, dear.Id], WebsiteId = site })).Single().ProductId);
        // Dear's price of 50 lies within 10 to 60 and it has the category; Cheap at 5 does not.
        Assert.Equal(dear.Id, (await performances.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = _merchant, CategoryIds = [category], StockUnitPriceFrom = 10, StockUnitPriceTo = 60 })).Single().ProductId);
        // An owner with a product field's range still joins the products.
        Assert.Equal(dear.Id, (await performances.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = _merchant, StockUnitPriceFrom = 30 })).Single().ProductId);
        // No product was created after tomorrow, so nothing matches.
        Assert.Empty(await performances.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = _merchant, CreatedOnUtcFrom = DateTime.UtcNow.AddDays(1) }));

        // With no sort text the joined path pages one list ordered by ProductId, newest first.
        var db = new DbCentre(_core);
        var builder = db.ProductPerformances.CreateProductPerformanceQuery(db.GetCollection<ProductPerformance>());
        // Products were created Cheap, Dear, then Other, and no owner is given, so page 0 of size
        // 2 holds Other and Dear across both merchants.
        Assert.Equal([other.Id, dear.Id], (await builder.ExecuteAsync(new ProductQuery { PageSize = 2 })).Select(p => p.ProductId));
        // Page 1 holds the one left, Cheap.
        Assert.Equal([cheap.Id], (await builder.ExecuteAsync(new ProductQuery { PageIndex = 1, PageSize = 2 })).Select(p => p.ProductId));
    }
}
