/*
 * Returns a page of shipping methods from DbCentre, optionally limited to one account. The
 * caller's sort string goes straight to the store.
 */
using TorroZo.Common.Shipping;

namespace TorroZo.Data.Repositories.Shipping
{
    public class ShippingMethodRepository : DataRepository
    {
        public ShippingMethodRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<ShippingMethodCollection> GetShippingMethodsAsync(ShippingMethodQuery shippingMethodQuery)
        {
            var dbQuery = new Dictionary<string, object>();
            if (shippingMethodQuery.AccountId > 0)
                dbQuery["accountId"] = shippingMethodQuery.AccountId;

            // An empty Sort falls back to "name asc"; any other text is passed through unchanged.
            var sorts = shippingMethodQuery.Sort.IsNullOrEmpty() ? "name asc" : shippingMethodQuery.Sort;
            // The rows skipped are PageIndex times PageSize, so index 0 is the first page.
            var shippingMethods = await this.DbCentre.ShippingMethods.Query(dbQuery)
                .Sort(sorts)
                .Skip(shippingMethodQuery.PageIndex * shippingMethodQuery.PageSize)
                .Limit(shippingMethodQuery.PageSize)
                .ToListAsync();
            var shippingMethodCollection = new ShippingMethodCollection();
            shippingMethodCollection.AddRange(shippingMethods);
            return shippingMethodCollection;
        }
    }
}
