/*
 * Reads one page of shipping methods, filtered to a single merchant when an owner id is given, and
 * sorts them by name. Each step narrows the same query in turn, and the filtered, ordered query
 * runs only at the final list call before its rows are copied into a collection.
 */
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Biz.Shipping;
using TorroZo.Common.Global;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Repositories.Biz.Shipping;

public class ShippingMethodRepository : DataRepository
{
    public ShippingMethodRepository(OeCore oeCore) : base(oeCore)
    { }

    public async Task<ShippingMethodCollection> GetShippingMethodsAsync(ShippingMethodQuery shippingMethodQuery)
    {
        var shippingMethodCollectionQuery = DbCentre.ShippingMethods;
        if (shippingMethodQuery.OwnerMerchantId.IsNotNullOrEmpty())
            shippingMethodCollectionQuery = shippingMethodCollectionQuery.Where(sm =>
                sm.OwnerMerchantId == shippingMethodQuery.OwnerMerchantId);
        var sorting = shippingMethodQuery.Sort.IsNullOrEmpty() ? "name asc" : shippingMethodQuery.Sort;
        var sortColumn = sorting?.Split(' ')[0];
        // Sorting is descending when "desc" appears anywhere in the string, such as "name desc".
        var isSortDesc = sorting?.Contains("desc") ?? false;
        // Any column other than name falls back to ascending name order, so "price desc" still
        // sorts by name ascending.
        if (sortColumn == "name")
            shippingMethodCollectionQuery = isSortDesc
                ? shippingMethodCollectionQuery.OrderByDescending(sm => sm.Name)
                : shippingMethodCollectionQuery.OrderBy(sm => sm.Name);
        else
            shippingMethodCollectionQuery = shippingMethodCollectionQuery.OrderBy(sm => sm.Name);
        // PageIndex counts from zero: index 2 with size 10 skips 20 rows and takes the next 10.
        var result = await shippingMethodCollectionQuery
            .Skip(shippingMethodQuery.PageIndex * shippingMethodQuery.PageSize)
            .Take(shippingMethodQuery.PageSize)
            .ToListAsync();
        var shippingMethods = new ShippingMethodCollection();
        shippingMethods.AddRange(result);
        return shippingMethods;
    }
}
