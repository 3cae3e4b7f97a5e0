/*
 * Reads and writes product stock records in the DbCentre.ProductStock collection. Single records
 * are found by Id, or by product and merchant with optional variant and location narrowing.
 * SaveAsync stamps the id and timestamps before replacing the stored record.
 * GetProductStockLevelsAsync gathers matching records in fixed-size batches, most recently updated
 * first, advancing query.SkipPages until a short or empty batch ends the loop, and wraps the
 * combined list in a ProductStockCollection.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Biz.Inventory;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Inventory
{
    public class ProductStockRepository : DataRepository
    {
        public ProductStockRepository(OeCore oeCore) : base(oeCore)
        {
        }

        /// <summary>
        /// Product and merchant always filter. The variant and location filters are added only when
        /// their argument is non-null and non-empty, so leaving them out matches any variant or
        /// location. The first match is returned, or null when there is none.
        /// </summary>
        public async Task<ProductStock?> GetByProductIdAsync(
            DbObjectId productId,
            DbObjectId? productVariantId, DbObjectId merchantId,
            DbObjectId? locationId = null)
        {
            var query = DbCentre.ProductStock
                .Where(ps => ps.ProductId == productId && ps.OwnerMerchantId == merchantId);
            if (productVariantId is not null && !productVariantId.Value.IsNullOrEmpty())
                query = query.Where(ps => ps.ProductVariantId == productVariantId.Value);
            if (locationId is not null && !locationId.Value.IsNullOrEmpty())
                query = query.Where(ps => ps.LocationId == locationId.Value);
            return await query.FirstOrDefaultAsync();
        }

        public async Task<ProductStock> SaveAsync(ProductStock productStock)
        {
            // An Empty Id marks a record that has never been saved, so it gets a fresh Id and
            // CreatedOnUtc here; a record that already has an Id keeps its creation time.
            if (productStock.Id == DbObjectId.Empty)
            {
                productStock.Id = DbObjectId.NewId();
                productStock.CreatedOnUtc = DateTime.UtcNow;
            }

            // UpdatedOnUtc is refreshed on every save, and GetProductStockLevelsAsync sorts its
            // batches by this field, newest first, and then by Id, so records saved in the same
            // millisecond keep one order across batches.
            productStock.UpdatedOnUtc = DateTime.UtcNow;

            await DbCentre.ProductStock.ReplaceAsync(productStock, true);
            // Returns the same instance that was passed in, now carrying its Id and timestamps.
            return productStock;
        }

        public async Task<ProductStock?> GetByIdAsync(DbObjectId id)
        {
            return await DbCentre.ProductStock.Where(ps => ps.Id == id).FirstOrDefaultAsync();
        }

        public async Task<ProductStockCollection?> GetProductStockLevelsAsync(ProductStockQuery query)
        {
            // An Empty OwnerMerchantId makes the merchant test true for every record, so stock
            // from all merchants is returned. The projection copies only the listed stock fields.
            var stockLevelProducts = await DbCentre.ProductStock
                .Where(m => query.OwnerMerchantId == DbObjectId.Empty ||
                            m.OwnerMerchantId == query.OwnerMerchantId)
                .Where(query.ProductIds.IsEmpty(), s => s.ProductId.IsOneOf(query.ProductIds))
                .Where(query.ProductVariantIds.IsEmpty(),
                    s => s.ProductVariantId.IsOneOf(query.ProductVariantIds))
                .OrderBy(Column.Descending("UpdatedOnUtc"))
                .OrderBy(Column.Descending("Id"))
                .Limit(0, query.QueryBatchSize)
                .SelectAsync(s => new ProductStock()
                {
                    Id = s.Id,
                    ProductId = s.ProductId,
                    ProductVariantId = s.ProductVariantId,
                    OwnerMerchantId = s.OwnerMerchantId,
                    LocationId = s.LocationId,
                    OnHand = s.OnHand,
                    OnHold = s.OnHold,
                    InTransit = s.InTransit,
                    OnOrder = s.OnOrder,
                    Available = s.Available,
                });

            // A full batch means more records may remain. With a batch size of 100, if the store
            // returns batches of 100, 100 and 50, the loop runs twice and ends on the 50. If a
            // later batch comes back empty, the else branch breaks instead.
            var lastBatchCount = stockLevelProducts.Count;
            while (lastBatchCount == query.QueryBatchSize)
            {
                // SkipPages is incremented on the caller's query object, so the change is still
                // visible after this method returns; each later batch is read from offset
                // query.Skip.
                query.SkipPages++;
                var nextBatch = await DbCentre.ProductStock
                    .Where(query.ProductIds.IsEmpty(), s => s.ProductId.IsOneOf(query.ProductIds))
                    .Where(query.ProductVariantIds.IsEmpty(),
                        s => s.ProductVariantId.IsOneOf(query.ProductVariantIds))
                    .Where(query.OwnerMerchantId == DbObjectId.Empty,
                        s => s.OwnerMerchantId == query.OwnerMerchantId)
                    .OrderBy(Column.Descending("UpdatedOnUtc"))
                    .OrderBy(Column.Descending("Id"))
                    .Limit(query.Skip, query.QueryBatchSize)
                    .SelectAsync(s => new ProductStock()
                    {
                        Id = s.Id,
                        ProductId = s.ProductId,
                        ProductVariantId = s.ProductVariantId,
                        OwnerMerchantId = s.OwnerMerchantId,
                        LocationId = s.LocationId,
                        OnHand = s.OnHand,
                        OnHold = s.OnHold,
                        InTransit = s.InTransit,
                        OnOrder = s.OnOrder,
                        Available = s.Available,
                    });

                if (nextBatch.Any())
                {
                    stockLevelProducts.AddRange(nextBatch);
                    lastBatchCount = nextBatch.Count;
                }
                else
                    break;
            }

            return ProductStockCollection.Create(stockLevelProducts, query.QueryBatchSize);
        }
    }
}
