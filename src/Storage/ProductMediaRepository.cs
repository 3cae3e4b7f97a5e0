/*
 * Returns a page of product media rows from DbCentre, filtered by status and optionally by one
 * product, highest fileItemid first.
 */
using TorroZo.Common.Storage;

namespace TorroZo.Data.Repositories.Storage
{
    public class ProductMediaRepository : DataRepository
    {
        public ProductMediaRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<Common.Products.ProductMediaCollection> GetProductMediaAsync(ProductMediaQuery query)
        {
            var dbQuery = new Dictionary<string, object>();
            if (query.Statuses?.Length > 0)
            {
                // Several statuses become a "$in" document holding their integer values, which
                // matches rows with any of them.
                dbQuery["status"] = new Dictionary<string, object>
                {
                    ["$in"] = query.Statuses.Select(c => (int)c).ToArray()
                };
            }
            else
            {
                // A null or empty Statuses array falls back to Active only.
                dbQuery["status"] = (int)EntityStatus.Active;
            }

            if (query.ProductId > 0)
                dbQuery["productId"] = query.ProductId;
            // The rows skipped are PageIndex times PageSize, after sorting by fileItemid
            // descending.
            var productMedia = await this.DbCentre.ProductMedia.Query(dbQuery)
                .Sort("fileItemid desc")
                .Skip(query.PageIndex * query.PageSize)
                .Limit(query.PageSize)
                .ToListAsync();

            var serviceCollection = new Common.Products.ProductMediaCollection();
            serviceCollection.AddRange(productMedia);
            return serviceCollection;
        }
    }
}
