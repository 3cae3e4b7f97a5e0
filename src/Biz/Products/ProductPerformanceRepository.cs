/*
 * Reads product performance records for a product query through the data centre, fills in a
 * default sort when none is given, and logs and rethrows any failure.
 */
using System;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Helpers;

namespace TorroZo.Data.Repositories.Biz.Products
{
    public class ProductPerformanceRepository : DataRepository
    {
        public ProductPerformanceRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<ProductPerformanceCollection> GetProductPerformancesAsync(ProductQuery query)
        {
            // This changes the caller's query object itself, so a blank sort becomes highest sales
            // first, with ties ordered by descending product id.
            if (query.Sort.IsNullOrEmpty())
                query.Sort = "SalesCount desc, ProductId desc";
            try
            {
                var productPerformanceCollection = DbCentre.GetCollection<ProductPerformance>();
                var queryPerformance =
                    DbCentre.ProductPerformances.CreateProductPerformanceQuery(productPerformanceCollection);
                return await queryPerformance.ExecuteAsync(query);
            }
            catch (Exception exception)
            {
                // Any failure is logged and passed on to the caller.
                OeCore.LogError(exception.Message, exception);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
