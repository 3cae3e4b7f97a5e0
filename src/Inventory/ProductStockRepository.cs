/*
 * Returns one page of stock levels for a single account, optionally narrowed to one product and a
 * set of inventory locations. Results are sorted by id descending, then location name ascending.
 */
using MongoDB.Driver;
using TorroZo.Common.Inventory;
namespace TorroZo.Data.Repositories.Inventory;

public class ProductStockRepository: DataRepository
{
    #region Constructor

    public ProductStockRepository(OeCore oeCore) : base(oeCore)
    {
    }

    #endregion
    
    #region Methods

    public async Task<ProductStockCollection> GetProductStockLevelsAsync(ProductStockQuery query)
    {
        
        // An account id is mandatory, so every query is scoped to one account.
        if (query.AccountId <= 0)
            throw new InvalidOperationException("invalid account id");
        
        var searchQuery = new Dictionary<string, object>()
        {
            { "accountId" , query.AccountId},
            
        };
        
        if (query.ProductId > 0)
        {
            searchQuery["productId"] = query.ProductId;
        }

        // A null or empty array skips this filter: the null-conditional gives null, and null > 0
        // is false.
        if (query.InventoryLocationIds?.Length > 0)
        {
            searchQuery["inventoryLocationId"] = new Dictionary<string, object>
            {
                { "$in" ,query.InventoryLocationIds }

            };
        }

        // Paging is zero-based: PageIndex 2 with PageSize 25 skips 50 records and returns records
        // 51 to 75.
        var productStockLevels =await DbCentre.ProductStock.Query(searchQuery)
            .Sort("id desc, inventoryLocationName asc")
            .Skip(query.PageIndex * query.PageSize)
            .Limit(query.PageSize)
            .ToListAsync();
         var result =   new ProductStockCollection();
         result.AddRange(productStockLevels);
        return result;    
    }
    

    #endregion
}
