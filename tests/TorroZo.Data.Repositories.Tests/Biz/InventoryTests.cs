/*
 * Saves product stock records and stock operation logs, then reads them by product, variant,
 * location, operation type and date. SaveAsync both inserts and updates, keeping the creation time
 * on update. The batched stock-level query walks its pages itself and leaves the last page index
 * it used in the query object.
 */
using TorroZo.Common.Biz.Inventory;
using TorroZo.Data.Repositories.Biz.Inventory;

namespace TorroZo.Data.Repositories.Tests.Biz;

public class InventoryTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task StockIsFoundByProductVariantAndLocation()
    {
        var stock = new ProductStockRepository(_core);
        var product = DbObjectId.NewId();
        var variant = DbObjectId.NewId();
        // Location stock without a variant, and variant stock without a location, for the same
        // product.
        var store = await stock.SaveAsync(new ProductStock { OwnerMerchantId = _merchant, ProductId = product, LocationId = DbObjectId.NewId(), OnHand = 5 });
        var variantStock = await stock.SaveAsync(new ProductStock { OwnerMerchantId = _merchant, ProductId = product, ProductVariantId = variant, OnHand = 7 });

        Assert.Equal(7, (await stock.GetByProductIdAsync(product, variant, _merchant))!.OnHand);
        // A null variant with a location picks the store record rather than the variant one.
        Assert.Equal(store.Id, (await stock.GetByProductIdAsync(product, null, _merchant, store.LocationId))!.Id);

        variantStock.OnHand = 3;
        var created = variantStock.CreatedOnUtc;
        await stock.SaveAsync(variantStock);
        var read = await stock.GetByIdAsync(variantStock.Id);
        Assert.Equal(3, read!.OnHand);
        // A second save updates in place and keeps the creation time; the 1 ms tolerance allows
        // for timestamp rounding between save and read.
        Assert.Equal(created, read.CreatedOnUtc, TimeSpan.FromMilliseconds(1));
    }

    [Fact]
    public async Task StockLevelsAreReadInBatchesWithEveryRecordOnce()
    {
        var stock = new ProductStockRepository(_core);
        var products = Enumerable.Range(0, 5).Select(_ => DbObjectId.NewId()).ToList();
        var variants = products.Select(_ => DbObjectId.NewId()).ToList();
        foreach (var (product, variant) in products.Zip(variants))
            await stock.SaveAsync(new ProductStock { OwnerMerchantId = _merchant, ProductId = product, ProductVariantId = variant, Available = 1 });
        // An extra variant of product 0 that is not in the query's variant list, so it must not
        // appear.
        await stock.SaveAsync(new ProductStock { OwnerMerchantId = _merchant, ProductId = products[0], ProductVariantId = DbObjectId.NewId() });
        // Another merchant's stock, outside the merchant filter but counted by the unfiltered read
        // further down.
        await stock.SaveAsync(new ProductStock { OwnerMerchantId = DbObjectId.NewId(), ProductId = products[0] });

        var query = new ProductStockQuery { OwnerMerchantId = _merchant, QueryBatchSize = 2, ProductVariantIds = variants };
        var levels = await stock.GetProductStockLevelsAsync(query);
        // Five variants in batches of two are read as pages 0, 1 and 2 (2 + 2 + 1 records), each
        // product once.
        Assert.Equal(products.OrderBy(p => p.Value), levels!.Select(l => l.ProductId).OrderBy(p => p.Value));
        Assert.Equal(5, levels.Select(l => l.Id).Distinct().Count());
        // The query object is mutated: SkipPages is left at the last page read.
        Assert.Equal(2, query.SkipPages);

        var two = await stock.GetProductStockLevelsAsync(new ProductStockQuery { OwnerMerchantId = _merchant, ProductIds = [products[1], products[2]] });
        Assert.Equal(2, two!.Count);
        // With no filters all seven records (five, the extra variant and the other merchant's)
        // come back across batches of 3, 3 and 1.
        Assert.Equal(7, (await stock.GetProductStockLevelsAsync(new ProductStockQuery { QueryBatchSize = 3 }))!.Count);
    }

    [Fact]
    public async Task StockOperationsAreLoggedAndReadNewestFirst()
    {
        var logs = new ProductStockOperationLogRepository(_core);
        var stockId = DbObjectId.NewId();
        var orderId = DbObjectId.NewId();
        var first = await logs.CreateAsync(new ProductStockOperationLog { ProductStockId = stockId, SalesOrderId = orderId, OperationType = StockOperationType.Sale });
        // The pause gives the second log a later creation time, which the newest-first order
        // depends on.
        await Task.Delay(5);
        var second = await logs.CreateAsync(new ProductStockOperationLog { ProductStockId = stockId, OperationType = StockOperationType.Adjustment });
        await logs.CreateAsync(new ProductStockOperationLog { ProductStockId = DbObjectId.NewId(), OperationType = StockOperationType.Sale });

        Assert.Equal([second.Id, first.Id], (await logs.GetByProductStockIdAsync(stockId)).Select(l => l.Id));
        Assert.Equal([first.Id], (await logs.GetByProductStockIdAsync(stockId, skip: 1)).Select(l => l.Id));
        Assert.Equal(first.Id, (await logs.GetBySalesOrderIdAsync(orderId)).Single().Id);
        // Sale logs are counted across both stock ids.
        Assert.Equal(2, (await logs.GetByOperationTypeAsync(StockOperationType.Sale)).Count);
        Assert.Equal(2, await logs.CountByOperationTypeAsync(StockOperationType.Sale, DateTime.UtcNow.AddMinutes(-1)));
        // Bounded above by a minute ago, no logs fall in range.
        Assert.Equal(0, await logs.CountByOperationTypeAsync(StockOperationType.Sale, toDate: DateTime.UtcNow.AddMinutes(-1)));
    }
}
