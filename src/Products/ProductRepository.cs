/*
 * Reads products, attribute values, variants and customer orders from a document store through
 * DbCentre. Each query is described as a MongoDB-style filter dictionary using operators such as
 * $in, $regex, $or and $nin. Every method opens its own DbCentre in a using declaration, so it is
 * disposed when the method returns. Product and variant queries default to active records when no
 * status is requested, and they page with Skip(PageIndex * PageSize) and Limit(PageSize). Customer
 * purchases are read either as orders plus one item query per order, or in a single aggregation
 * pipeline grouped per product.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TorroZo.Common.Customers;
using TorroZo.Common.Products;
using TorroZo.Common.Sales;
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Products;

public class ProductRepository : DataRepository
{
    public ProductRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Throws for a site query whose SiteId is zero or negative before any database work. Otherwise
    /// sorts by the query's Sort, or newest Id first when none is given.
    /// </summary>
    public async Task<ProductCollection> GetProductsAsync(ProductQuery query)
    {
        if (query is SiteProductQuery { SiteId: <= 0 })
        {
            throw new TorroZoException("Invalid site id");
        }

        Dictionary<string, object> filters = GenerateMongoFilters(query);
        using var db = new DbCentre(OeCore);

        var products = await db.Products
            .Query(filters)
            .Sort(query.Sort.IsNotNullOrEmpty() ? query.Sort : "Id desc")
            .Skip(query.PageIndex * query.PageSize).Limit(query.PageSize).ToListAsync();
        var productCollection = new ProductCollection();
        productCollection.AddRange(products);
        return productCollection;
    }

    /// <summary>
    /// Turns a ProductQuery into one filter dictionary whose keys must all match. Each optional
    /// criterion is added only when it has values, so a query with no criteria still filters to
    /// active products.
    /// </summary>
    static Dictionary<string, object> GenerateMongoFilters(ProductQuery query)
    {
        if (query is SiteProductQuery { SiteId: <= 0 })
        {
            throw new TorroZoException("Invalid site id");
        }

        // Null for queries that are not site queries; the siteId > 0 test below is false for null,
        // so those queries get no site filter.
        var siteId = (query as SiteProductQuery)?.SiteId;
        //conditions
        Dictionary<string, object> filters = new();
        if (query.Statuses?.Length > 0)
        {
            filters["status"] =
                new Dictionary<string, object>
                    { { "$in", query.Statuses.Select(s => (int)s).ToArray() } };
        }
        else
        {
            // Without requested statuses, only active products are returned.
            filters["status"] = (int)EntityStatus.Active;
        }

        if (siteId > 0)
        {
            // siteIds is matched with $in against a one-element array, which selects products
            // whose siteIds include this site.
            filters["siteIds"] = new Dictionary<string, object> { { "$in", new[] { siteId } } };
        }

        if (query.NameKeywords.IsNotNullOrEmpty())
        {
            // The keywords are escaped so characters such as '.' match literally, and option i
            // makes the substring match case-insensitive. For example, 'a.b' finds 'A.B Shoes' but
            // not 'axb'.
            filters["name"] = new Dictionary<string, object>
                { { "$regex", Regex.Escape(query.NameKeywords) }, { "$options", "i" } };
        }

        if (query.AccountId > 0)
        {
            filters["accountId"] = query.AccountId;
        }

        if (query.LanguageId > 0)
        {
            // Products with no languageId field count as matching, alongside those with the
            // requested language.
            filters["$or"] = new[]
            {
                new Dictionary<string, object>
                {
                    { "languageId", query.LanguageId }
                },
                new Dictionary<string, object>
                {
                    { "languageId", new Dictionary<string, object> { { "$exists", false } } }
                }
            };
        }

        if (query.CategoryIds?.Length > 0)
        {
            filters["productCategoryId"] = new Dictionary<string, object>
                { { "$in", query.CategoryIds } };
        }

        if (query.ProductIds?.Length > 0)
        {
            // Requested product ids are compared with the document _id field.
            filters["_id"] = new Dictionary<string, object>
                { { "$in", query.ProductIds } };
        }

        if (query.BrandIds?.Length > 0)
        {
            filters["brandId"] = new Dictionary<string, object>
                { { "$in", query.BrandIds } };
        }

        if (query.ManufacturerIds?.Length > 0)
        {
            filters["manufacturerId"] = new Dictionary<string, object>
                { { "$in", query.ManufacturerIds } };
        }

        if (query.ProductTypes?.Length > 0)
        {
            filters["productType"] = new Dictionary<string, object>
                { { "$in", query.ProductTypes.Select(pt => (int)pt).ToArray() } };
        }

        if (query.Tags?.Length > 0)
        {
            filters["tags"] = new Dictionary<string, object>
                { { "$in", query.Tags } };
        }

        return filters;
    }

    /// <summary>
    /// Returns an empty collection for a null or non-positive ProductId. Otherwise it fetches all
    /// active attribute values of that product, unpaged and unsorted.
    /// </summary>
    public async Task<ProductAttributeValueCollection> GetProductAttributeValuesAsync(
        ProductAttributeValueQuery productAttributeValueQuery)
    {
        if (productAttributeValueQuery.ProductId is null or <= 0)
        {
            return new ProductAttributeValueCollection();
        }

        // A null inside $in also matches documents where productStatus or productVariantStatus is
        // missing, so values without those fields are kept alongside active ones.
        Dictionary<string, object> filters = new Dictionary<string, object>
        {
            { "status", (int)EntityStatus.Active },
            { "productStatus", new Dictionary<string, object> { { "$in", new object[] { (int)EntityStatus.Active, null } } } },
            { "productVariantStatus", new Dictionary<string, object> { { "$in", new object[] { (int)EntityStatus.Active, null } } } },
            { "productId", productAttributeValueQuery.ProductId }
        };
        using var db = new DbCentre(OeCore);
        var productAttributeValues = await db.ProductAttributeValues.Query(filters).ToListAsync();
        var productAttributeValueCollection = new ProductAttributeValueCollection();
        productAttributeValueCollection.AddRange(productAttributeValues);
        return productAttributeValueCollection;
    }

    /// <summary>
    /// Variant filters follow the product pattern: active by default, with optional account and
    /// product filters, and paged without an explicit sort.
    /// </summary>
    public async Task<ProductVariantCollection> GetProductVariantsAsync(ProductVariantQuery productVariantQuery)
    {
        //conditions
        Dictionary<string, object> filters = new();
        if (productVariantQuery.Statuses?.Length > 0)
        {
            filters["status"] =
                new Dictionary<string, object>
                    { { "$in", productVariantQuery.Statuses.Select(s => (int)s).ToArray() } };
        }
        else
        {
            filters["status"] = (int)EntityStatus.Active;
        }

        if (productVariantQuery.AccountId > 0)
        {
            filters["accountId"] = productVariantQuery.AccountId;
        }

        if (productVariantQuery.ProductId > 0)
        {
            filters["productId"] = productVariantQuery.ProductId;
        }

        using var db = new DbCentre(OeCore);
        var productVariants = await db.ProductVariants.Query(filters)
            .Skip(productVariantQuery.PageIndex * productVariantQuery.PageSize)
            .Limit(productVariantQuery.PageSize)
            .ToListAsync();
        var productVariantCollection = new ProductVariantCollection();
        productVariantCollection.AddRange(productVariants);
        return productVariantCollection;
    }

    /// <summary>
    /// Returns at most the 100 most recently created active, non-pending orders of a customer, each
    /// with its active items attached; a non-positive id yields an empty collection.
    /// </summary>
    public async Task<SalesOrderCollection> GetCustomerSalesOrdersAsync(long customerId)
    {
        if (customerId <= 0)
        {
            return new SalesOrderCollection();
        }

        // $nin excludes only Pending; orders in any other order status pass.
        var filters = new Dictionary<string, object>
        {
            { "customerId", customerId },
            { "status", (int)EntityStatus.Active },
            { "orderStatus", new Dictionary<string, object>() { { "$nin", new[] { (int)OrderStatus.Pending } } } }
        };
        using var db = new DbCentre(OeCore);
        var orders = await db.SalesOrders
            .Query(filters)
            .Sort("createdOnUtc DESC")
            .Skip(0).Limit(100).ToListAsync();
        var salesOrderCollection = new SalesOrderCollection();
        salesOrderCollection.AddRange(orders);
        // Items come from one query per order, so 100 orders mean 101 store queries on the same db
        // instance.
        foreach (var order in salesOrderCollection)
        {
            var orderItemFilters = new Dictionary<string, object>
            {
                { "orderId", order.Id },
                { "status", (int)EntityStatus.Active }
            };
            var orderItems = await db.SalesOrderItems.Query(orderItemFilters).ToListAsync();
            var orderItemCollection = new SalesOrderItemCollection();
            orderItemCollection.AddRange(orderItems);
            order.OrderItems = orderItemCollection;
        }

        return salesOrderCollection;
    }

    /// <summary>
    /// Optimized version that gets customer purchase history with category and brand analysis using aggregation pipeline
    /// </summary>
    public async Task<CustomerPurchaseHistoryOptimized> GetCustomerPurchaseHistoryOptimizedAsync(long customerId)
    {
        // A non-positive id yields an empty result whose CustomerId is left at its default.
        if (customerId <= 0)
        {
            return new CustomerPurchaseHistoryOptimized();
        }

        // The pipeline reads items embedded in each order's orderItems array, not the
        // SalesOrderItems collection used above. $unwind without options drops orders that have no
        // orderItems. The second $unwind drops items whose product lookup found no document.
        using var db = new DbCentre(OeCore);

        // Aggregation pipeline to get purchase analysis in MongoDB
        var pipeline = new Dictionary<string, object>[]
        {
            // Stage 1: Match orders for this customer
            new Dictionary<string, object>
            {
                {
                    "$match", new Dictionary<string, object>
                    {
                        { "customerId", customerId },
                        { "status", (int)EntityStatus.Active },
                        {
                            "orderStatus", new Dictionary<string, object>
                                { { "$nin", new[] { (int)OrderStatus.Pending } } }
                        }
                    }
                }
            },
            // Stage 2: Unwind order items
            new Dictionary<string, object>
            {
                { "$unwind", "$orderItems" }
            },
            // Stage 3: Match active order items
            new Dictionary<string, object>
            {
                {
                    "$match", new Dictionary<string, object>
                    {
                        { "orderItems.status", (int)EntityStatus.Active }
                    }
                }
            },
            // Stage 4: Lookup product information to get categoryId and brand
            new Dictionary<string, object>
            {
                {
                    "$lookup", new Dictionary<string, object>
                    {
                        { "from", "products" },
                        { "localField", "orderItems.productId" },
                        { "foreignField", "_id" },
                        { "as", "product" }
                    }
                }
            },
            // Stage 5: Unwind product (should be 1:1)
            new Dictionary<string, object>
            {
                { "$unwind", "$product" }
            },
            // Stage 6: Group by productId, categoryId, and brand
            new Dictionary<string, object>
            {
                {
                    "$group", new Dictionary<string, object>
                    {
                        {
                            "_id", new Dictionary<string, object>
                            {
                                { "productId", "$product._id" },
                                { "productCategoryId", "$product.productCategoryId" },
                                { "brandName", "$product.brandName" }
                            }
                        },
                        {
                            "totalQuantity",
                            new Dictionary<string, object> { { "$sum", "$orderItems.quantity" } }
                        },
                        {
                            "totalSpent", new Dictionary<string, object>
                            {
                                {
                                    "$sum", new Dictionary<string, object>
                                    {
                                        {
                                            "$multiply", new[]
                                                { "$orderItems.quantity", "$orderItems.unitPriceExclTax" }
                                        }
                                    }
                                }
                            }
                        },
                        {
                            "lastPurchaseDate",
                            new Dictionary<string, object> { { "$max", "$createdOnUtc" } }
                        },
                        {
                            "orderCount",
                            new Dictionary<string, object> { { "$addToSet", "$_id" } }
                        }
                    }
                }
            },
            // Stage 7: Project to restructure data
            new Dictionary<string, object>
            {
                {
                    "$project", new Dictionary<string, object>
                    {
                        { "productId", "$_id.productId" },
                        { "productCategoryId", "$_id.productCategoryId" },
                        { "brandName", "$_id.brandName" },
                        { "totalQuantity", 1 },
                        { "totalSpent", 1 },
                        { "lastPurchaseDate", 1 },
                        {
                            "orderCount", new Dictionary<string, object>
                            {
                                { "$size", "$orderCount" }
                            }
                        }
                    }
                }
            },
            // Stage 8: Sort by last purchase date descending
            new Dictionary<string, object>
            {
                {
                    "$sort", new Dictionary<string, object>
                    {
                        { "lastPurchaseDate", -1 }
                    }
                }
            }
        };

        // Execute aggregation pipeline
        var results = await db.SalesOrders.AggregateAsync<CustomerPurchaseData>(pipeline);

        // Each row covers one product, category and brand name. totalSpent sums quantity times
        // unitPriceExclTax, so 3 × 12.50 gives 37.50, and lastPurchaseDate is the newest order's
        // createdOnUtc. orderCount is the size of the set of distinct order ids, so two lines for
        // one product in the same order count once. Rows arrive with the most recent purchase
        // first.
        return new CustomerPurchaseHistoryOptimized
        {
            CustomerId = customerId,
            PurchaseData = results.ToList(),
        };
    }
}
