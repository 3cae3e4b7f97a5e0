/*
 * Reads product and product-category performance rows. It turns a ProductQuery into SQL-style
 * condition strings joined with AND, then runs them through DbCentre with paging and sorting. Both
 * methods write a default sort into the caller's query object, so the caller sees it afterwards. A
 * SiteProductQuery switches the category tables and hierarchy view to their entity-category
 * versions and adds a site condition when SiteId is positive. When no condition applies, neither
 * method queries the store, and an empty collection comes back instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Products;
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Products;

public class ProductPerformanceRepository : DataRepository
{
    public ProductPerformanceRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Builds product-level conditions. An account, a product id list, a sales channel, a status
    /// list, a site or a category list each adds one condition; with none of them the method
    /// returns an empty collection without a database call.
    /// </summary>
    public async Task<ProductPerformanceCollection> GetProductPerformancesAsync(ProductQuery query)
    {
        if (query.Sort.IsNullOrEmpty())
        {
            // Assigned to the passed query, so the change outlives this call; rows with equal
            // SalesCount fall back to ProductId order.
            query.Sort = "SalesCount desc, ProductId desc";
        }

        var jsonFilters = new List<string>();
        if (query.AccountId > 0)
        {
            // Params(query) below supplies the values for the @accountId, @salesChannelId and
            // @siteId placeholders from the query object.
            jsonFilters.Add("ProductId in (select id from products where accountId=@accountId)");
        }

        if (query.ProductIds?.Any() ?? false)
        {
            // Ids are written into the text directly, e.g. ids 4 and 7 give 'ProductId in (4,7)'.
            jsonFilters.Add("ProductId in (" + string.Join(",", query.ProductIds) + ")");
        }

        if (query.SalesChannelId > 0)
        {
            jsonFilters.Add("SalesChannelId=@salesChannelId");
        }

        if (query.Statuses?.Any() ?? false)
        {
            // Statuses are cast to their integer values, so the condition compares numbers.
            jsonFilters.Add("ProductId in (select id from products where status in (" +
                            string.Join(",", query.Statuses.Select(c => (int)c)) + "))");
        }

        switch (query)
        {
            // Only a site query with a positive SiteId narrows by site; every other query gets no
            // site condition.
            case SiteProductQuery siteProductQuery when siteProductQuery.SiteId > 0:
                jsonFilters.Add("SiteId=@siteId");
                break;
        }

        if (query.CategoryIds?.Length > 0)
        {
            var categoryHierarchyView = "vw_FlattenedProductCategoryHierarchy_2025";
            if (query is SiteProductQuery)
            {
                categoryHierarchyView = "vw_FlattenedEntityCategoryHierarchy_2025";
            }

            // Each id becomes a LIKE test on the category's parentPath wrapped in commas. For
            // parentPath '1,5,9', the text ',1,5,9,' matches '%,5,%', while ',15,' does not,
            // because the pattern needs a comma on both sides of the id.
            var orFilter = query.CategoryIds
                .Select(catId => $" ','+cat.parentPath+',' like '%,{catId},%'").ToList();
            // A product matches when its own category is listed, or when its category has a listed
            // id among its ancestors in the hierarchy view.
            jsonFilters.Add($"(productId in (select id from products where productCategoryId in " +
                            $"({string.Join(",", query.CategoryIds)})) or " +
                            $"productId in (select id from products where productCategoryId in " +
                            $"(select cat.id from {categoryHierarchyView} cat where " +
                            $"({string.Join(" or ", orFilter)})) ))");
        }

        if (jsonFilters.Count > 0)
        {
            try
            {
                // Conditions are combined with AND, so all must hold; PageIndex, PageSize and the
                // sort go to Paginated together.
                return await DbCentre.ProductPerformance
                    .Query(string.Join(" AND ", jsonFilters))
                    .Params(query)
                    .Paginated(query.PageIndex, query.PageSize,
                        query.Sort.IsNotNullOrEmpty() ? query.Sort : null)
                    .FetchAsync<ProductPerformanceCollection>();
            }
            catch (Exception exception)
            {
                // Logs the error and then rethrows with throw; so the caller still gets the
                // original exception and stack trace.
                OeCore.LogError(exception.Message, exception);
                throw;
            }
        }

        return new ProductPerformanceCollection();
    }

    /// <summary>
    /// Same pattern at category level. The account condition looks up EntityCategories for site
    /// queries and ProductCategories otherwise; a site query adds site and account conditions only
    /// when those ids are positive.
    /// </summary>
    public async Task<ProductCategoryPerformanceCollection> GetProductCategoryPerformanceAsync(ProductQuery query)
    {
        if (query.Sort.IsNullOrEmpty())
        {
            query.Sort = "SalesCount desc, ProductId desc";
        }

        using var db = new DbCentre(OeCore);
        var jsonFilters = new List<string>();
        if (query is SiteProductQuery siteProductQuery)
        {
            if (siteProductQuery.SiteId > 0)
            {
                jsonFilters.Add("SiteId=@siteId");
            }

            if (siteProductQuery.AccountId > 0)
            {
                jsonFilters.Add("CategoryId in (select id from EntityCategories where accountId=@accountId)");
            }
        }
        else
        {
            if (query.AccountId > 0)
            {
                jsonFilters.Add("CategoryId in (select id from ProductCategories where accountId=@accountId)");
            }
        }

        if (query.CategoryIds?.Length > 0)
        {
            var categoryHierarchyView = "vw_FlattenedProductCategoryHierarchy_2025";
            if (query is SiteProductQuery)
            {
                categoryHierarchyView = "vw_FlattenedEntityCategoryHierarchy_2025";
            }

            var orFilter = query.CategoryIds
                .Select(catId => $" ','+cat.parentPath+',' like '%,{catId},%'").ToList();
            // A category row matches when it is one of the listed ids or a descendant of one,
            // using the same comma-wrapped parentPath test as the product method.
            jsonFilters.Add($"(categoryId in ({string.Join(",", query.CategoryIds)}) or " +
                            $"categoryId in (select cat.id from {categoryHierarchyView} cat where " +
                            $"({string.Join(" or ", orFilter)}) ))");
        }

        if (jsonFilters.Count > 0)
        {
            // Site queries read SiteProductCategoryPerformance and others read
            // ProductCategoryPerformance. Both skip PageIndex * PageSize rows, e.g. page 2 of size
            // 25 skips 50.
            switch (query)
            {
                case SiteProductQuery:
                {
                    var productCategoryPerformances = await db
                        .SiteProductCategoryPerformance
                        .Query(string.Join(" AND ", jsonFilters))
                        .Sort(query.Sort.IsNotNullOrEmpty() ? query.Sort : "SalesCount desc")
                        .Skip(query.PageIndex * query.PageSize).Limit(query.PageSize).ToListAsync();
                    var productCategoryPerformanceCollection = new ProductCategoryPerformanceCollection();
                    productCategoryPerformanceCollection.AddRange(productCategoryPerformances);
                    return productCategoryPerformanceCollection;
                }
                default:
                {
                    var productCategoryPerformances = await db
                        .ProductCategoryPerformance
                        .Query(string.Join(" AND ", jsonFilters))
                        .Sort(query.Sort.IsNotNullOrEmpty() ? query.Sort : "SalesCount desc")
                        .Skip(query.PageIndex * query.PageSize).Limit(query.PageSize).ToListAsync();
                    var productCategoryPerformanceCollection = new ProductCategoryPerformanceCollection();
                    productCategoryPerformanceCollection.AddRange(productCategoryPerformances);
                    return productCategoryPerformanceCollection;
                }
            }
        }


        return new ProductCategoryPerformanceCollection();
    }
}
