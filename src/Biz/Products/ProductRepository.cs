/*
 * Reads and writes Product documents in DbCentre.Products, scoped to one merchant through
 * OwnerMerchantId in every public lookup except GetProductsAsync, where that filter is optional.
 * CreateAsync and UpdateAsync stamp timestamps, then both write through SaveAsync, which replaces
 * the whole document. SearchAsync and CountAsync build the same filter chain, so a page of results
 * and its total agree only while the two stay in step. List-returning methods fall back to an
 * empty list rather than null.
 */
using System.Linq.Expressions;
using TorroZo.Common.Biz.Products;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Products;

public class ProductRepository : DataRepository
{
    public ProductRepository(TorroZo.Common.Global.OeCore oeCore) : base(oeCore)
    {
    }

    #region create product

    /// <summary>
    /// A fresh Id is always assigned, overwriting any Id the caller set, so this cannot re-save an
    /// existing product.
    /// </summary>
    public async Task<Product> CreateAsync(Product product)
    {
        product.Id = DbObjectId.NewId();
        product.CreatedOnUtc = DateTime.UtcNow;
        product.UpdatedOnUtc = DateTime.UtcNow;

        return await SaveAsync(product);
    }

    #endregion

    #region save product

    /// <summary>
    /// The single write path: an Id is assigned only while it is still Empty, so products from
    /// UpdateAsync keep theirs and their stored document is replaced with the object exactly as
    /// passed.
    /// </summary>
    private async Task<Product> SaveAsync(Product product)
    {
        if (product.Id == DbObjectId.Empty)
        {
            product.Id = DbObjectId.NewId();
        }

        await DbCentre.Products.ReplaceAsync(product, true);
        return product;
    }

    #endregion

    #region get product by id

    /// <summary>
    /// Matching on both Id and OwnerMerchantId means an Id owned by another merchant yields null,
    /// the same as a missing product.
    /// </summary>
    public async Task<Product?> GetByIdAsync(DbObjectId productId, DbObjectId merchantId)
    {
        return await DbCentre.Products
            .Where(p => p.Id == productId && p.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    #endregion

    #region get product by sku

    /// <summary>
    /// Sku is matched by exact equality; if several of a merchant's products share a Sku, whichever
    /// the store returns first is chosen.
    /// </summary>
    public async Task<Product?> GetBySkuAsync(string sku, DbObjectId merchantId)
    {
        return await DbCentre.Products
            .Where(p => p.Sku == sku && p.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    #endregion

    #region update product

    /// <summary>
    /// Only UpdatedOnUtc is refreshed; CreatedOnUtc, OwnerMerchantId and every other field come
    /// from the passed object unchanged.
    /// </summary>
    public async Task<Product> UpdateAsync(Product product)
    {
        product.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(product);
    }

    #endregion

    #region delete product

    public async Task<bool> DeleteAsync(DbObjectId productId, DbObjectId merchantId)
    {
        // This lookup confirms ownership first, so missing and foreign products both give false;
        // the delete below can then filter by Id alone.
        var product = await GetByIdAsync(productId, merchantId);
        if (product == null)
        {
            return false;
        }

        var result = await DbCentre.Products
            .Where(p => p.Id == productId)
            .DeleteAsync();

        // DeletedCount can still be 0 if the document vanished between the lookup and the delete,
        // which also yields false.
        return result.DeletedCount > 0;
    }

    #endregion

    #region search & filter

    /// <summary>
    /// Filters combine with AND; a null or whitespace searchTerm, null options and an empty
    /// categoryId are skipped. sortBy is lowercased and matched against sku, producttype, category
    /// and createdon; anything else, null included, sorts by Name. Example: skip 40, limit 20
    /// returns the third page of 20.
    /// </summary>
    public async Task<List<Product>> SearchAsync(
        DbObjectId merchantId,
        string? searchTerm = null,
        ProductType? productType = null,
        DbObjectId? categoryId = null,
        bool? stockControlEnabled = null,
        bool? forceOutOfStock = null,
        string sortBy = "Name",
        bool ascending = true,
        int skip = 0,
        int limit = 20)
    {
        var query = DbCentre.Products.Where(p => p.OwnerMerchantId == merchantId);

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // searchTerm matches as a substring of Name, or of Sku or Barcode when those are
            // non-null.
            query = query.Where(p =>
                p.Name.Contains(searchTerm) ||
                (p.Sku != null && p.Sku.Contains(searchTerm)) ||
                (p.Barcode != null && p.Barcode.Contains(searchTerm)));
        }

        if (productType.HasValue)
        {
            query = query.Where(p => p.ProductType == productType.Value);
        }

        if (categoryId.HasValue && !categoryId.Value.IsNullOrEmpty())
        {
            query = query.Where(p => p.ProductCategoryId == categoryId.Value);
        }

        if (stockControlEnabled.HasValue)
        {
            query = query.Where(p => p.StockControlEnabled == stockControlEnabled.Value);
        }

        if (forceOutOfStock.HasValue)
        {
            query = query.Where(p => p.ForceOutOfStock == forceOutOfStock.Value);
        }

        switch (sortBy?.ToLower())
        {
            case "sku":
                query = ascending ? query.OrderBy(p => p.Sku) : query.OrderByDescending(p => p.Sku);
                break;
            case "producttype":
                query = ascending ? query.OrderBy(p => p.ProductType) : query.OrderByDescending(p => p.ProductType);
                break;
            case "category":
                // The category sort uses the stored ProductCategoryName, not ProductCategoryId.
                query = ascending ? query.OrderBy(p => p.ProductCategoryName) : query.OrderByDescending(p => p.ProductCategoryName);
                break;
            case "createdon":
                query = ascending ? query.OrderBy(p => p.CreatedOnUtc) : query.OrderByDescending(p => p.CreatedOnUtc);
                break;
            default:
                query = ascending ? query.OrderBy(p => p.Name) : query.OrderByDescending(p => p.Name);
                break;
        }

        // Skip and Take run after ordering, so pages follow the chosen sort.
        var products = await query.Skip(skip).Take(limit).ToListAsync();
        return products ?? new List<Product>();
    }

    /// <summary>
    /// Repeats SearchAsync's filters without sorting or paging, giving the total that SearchAsync
    /// pages through.
    /// </summary>
    public async Task<long> CountAsync(
        DbObjectId merchantId,
        string? searchTerm = null,
        ProductType? productType = null,
        DbObjectId? categoryId = null,
        bool? stockControlEnabled = null,
        bool? forceOutOfStock = null)
    {
        var query = DbCentre.Products.Where(p => p.OwnerMerchantId == merchantId);

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            query = query.Where(p =>
                p.Name.Contains(searchTerm) ||
                (p.Sku != null && p.Sku.Contains(searchTerm)) ||
                (p.Barcode != null && p.Barcode.Contains(searchTerm)));
        }

        if (productType.HasValue)
        {
            query = query.Where(p => p.ProductType == productType.Value);
        }

        if (categoryId.HasValue && !categoryId.Value.IsNullOrEmpty())
        {
            query = query.Where(p => p.ProductCategoryId == categoryId.Value);
        }

        if (stockControlEnabled.HasValue)
        {
            query = query.Where(p => p.StockControlEnabled == stockControlEnabled.Value);
        }

        if (forceOutOfStock.HasValue)
        {
            query = query.Where(p => p.ForceOutOfStock == forceOutOfStock.Value);
        }

        return await query.CountAsync();
    }

    #endregion

    #region get products by category

    /// <summary>
    /// Returns at most limit products of one category, ordered by Name; with no skip, only the
    /// first page is reachable.
    /// </summary>
    public async Task<List<Product>> GetByCategoryIdAsync(DbObjectId categoryId, DbObjectId merchantId, int limit = 20)
    {
        var products = await DbCentre.Products
            .Where(p => p.ProductCategoryId == categoryId && p.OwnerMerchantId == merchantId)
            .OrderBy(p => p.Name)
            .Take(limit)
            .ToListAsync();

        return products ?? new List<Product>();
    }

    #endregion

    #region get featured products

    /// <summary>
    /// Featured means the merchant's newest products not flagged ForceOutOfStock; no stock quantity
    /// is consulted.
    /// </summary>
    public async Task<List<Product>> GetFeaturedAsync(DbObjectId merchantId, int limit = 10)
    {
        var products = await DbCentre.Products
            .Where(p => p.OwnerMerchantId == merchantId && !p.ForceOutOfStock)
            .OrderByDescending(p => p.CreatedOnUtc)
            .Take(limit)
            .ToListAsync();

        return products ?? new List<Product>();
    }

    #endregion

    #region get products with filtering

    /// <summary>
    /// Each filter is optional, so an empty query spans all merchants. CategoryIds and ProductIds
    /// match when the product's value equals any listed id, date bounds are inclusive, and the
    /// result is capped at 20 with no ordering.
    /// </summary>
    public async Task<ProductCollection> GetProductsAsync(ProductQuery query)
    {
        IMongoQuery<Product> dbQuery = DbCentre.Products;

        if (query.OwnerMerchantId.HasValue && !query.OwnerMerchantId.Value.IsNullOrEmpty())
        {
            dbQuery = dbQuery.Where(p => p.OwnerMerchantId == query.OwnerMerchantId.Value);
        }

        if (query.CategoryIds != null && query.CategoryIds.Length > 0)
        {
            dbQuery = dbQuery.Where(p => query.CategoryIds.Any(catId => p.ProductCategoryId == catId));
        }

        if (query.ProductIds != null && query.ProductIds.Length > 0)
        {
            dbQuery = dbQuery.Where(p => query.ProductIds.Any(prodId => prodId == p.Id));
        }

        if (query.CreatedOnUtcFrom != null)
        {
            dbQuery = dbQuery.Where(p => p.CreatedOnUtc >= query.CreatedOnUtcFrom.Value);
        }

        if (query.CreatedOnUtcTo != null)
        {
            dbQuery = dbQuery.Where(p => p.CreatedOnUtc <= query.CreatedOnUtcTo.Value);
        }

        var productList = await dbQuery
            .Take(20)
            .ToListAsync() ?? new List<Product>();

        var productCollection = new ProductCollection();
        productCollection.AddRange(productList);
        return productCollection;
    }

    #endregion
}
