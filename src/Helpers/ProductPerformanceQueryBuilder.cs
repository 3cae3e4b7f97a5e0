using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using TorroZo.Common.Biz;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Websites;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Helpers;

public partial class ProductPerformanceQueryBuilder
{
    private readonly IMongoQuery<ProductPerformance> _query;
    private readonly IMongoCollection<ProductPerformance> _collection;

    public ProductPerformanceQueryBuilder(IMongoQuery<ProductPerformance> query, IMongoCollection<ProductPerformance> collection)
    {
        _query = query;
        _collection = collection;
    }

    public async Task<ProductPerformanceCollection> ExecuteAsync(ProductQuery query)
    {
        // Filters from ApplyBasicFilters and those from ApplyAggregationFilters are built by
        // separate methods, so a filter added to one is not applied on the other path.
        if (RequiresAggregation(query))
        {
            return await ExecuteWithAggregationAsync(query);
        }

        // Simple query without joins
        var dbQuery = _query;
        dbQuery = ApplyBasicFilters(dbQuery, query);
        dbQuery = ApplySorting(dbQuery, query);

        return await dbQuery.FetchAsync<ProductPerformance, ProductPerformanceCollection>(query.ExpectTotalCount ?? false);
    }

    /// <summary>
    /// Returns true, and so takes the joined path, whenever OwnerMerchantId is missing, or when
    /// statuses, categories, product IDs or a product field's range (created date, stock unit
    /// price) are given; the simple path is used only with an owner merchant and none of those.
    /// </summary>
    private bool RequiresAggregation(ProductQuery query)
    {
        // Check if query needs product joins
        return !query.OwnerMerchantId.IsNotNullOrEmpty() || 
               query.Statuses?.Any() == true || 
               query.CategoryIds?.Length > 0 ||
               query.ProductIds?.Length > 0 ||
               query.CreatedOnUtcFrom.HasValue || query.CreatedOnUtcTo.HasValue ||
               query.StockUnitPriceFrom.HasValue || query.StockUnitPriceTo.HasValue;
    }

    private async Task<ProductPerformanceCollection> ExecuteWithAggregationAsync(ProductQuery query)
    {
        var pipeline = new List<BsonDocument>();

        // Add lookup stage for product joins
        pipeline.Add(new BsonDocument("$lookup", new BsonDocument
        {
            { "from", "products" },
            { "localField", "productId" },
            { "foreignField", "_id" },
            { "as", "product" }
        }));

        // Unwind the product array
        pipeline.Add(new BsonDocument("$unwind", "$product"));

        // Build match filters
        var matchFilters = new BsonDocument();
        ApplyAggregationFilters(matchFilters, query);

        // An empty $match stage is left out entirely rather than added as an empty document.
        if (matchFilters.ElementCount > 0)
        {
            pipeline.Add(new BsonDocument("$match", matchFilters));
        }

        // Add sorting; with no sort text ParseSortExpression sorts by ProductId descending, as the
        // simple path does, so the pages below cut one ordered list.
        var sortDoc = ParseSortExpression(query.Sort);
        pipeline.Add(new BsonDocument("$sort", sortDoc));

        // Add pagination
        if (query.PageSize > 0)
        {
            // PageIndex is zero-based: PageIndex 2 with PageSize 20 skips 40 and returns rows 41
            // to 60. With PageSize 0 or less every row is returned.
            pipeline.Add(new BsonDocument("$skip", query.PageIndex * query.PageSize));
            pipeline.Add(new BsonDocument("$limit", query.PageSize));
        }

        var aggregatePipeline = PipelineDefinition<ProductPerformance, ProductPerformance>.Create(pipeline);
        // The joined path never fills a total count, whatever ExpectTotalCount says.
        var result = await (await _collection.AggregateAsync(aggregatePipeline)).ToListAsync();

        var collection = new ProductPerformanceCollection();
        collection.AddRange(result);
        return collection;
    }

    private void ApplyAggregationFilters(BsonDocument matchFilters, ProductQuery query)
    {
        // Owner merchant filter (from product)
        if (query.OwnerMerchantId.IsNotNullOrEmpty())
        {
            matchFilters.Add("product.ownerMerchantId", query.OwnerMerchantId.Value.ToBson());
        }

        // Sales channel filter (check in performance channels)
        if (query.SalesChannelId.IsNotNullOrEmpty())
        {
            // Matches when the channel id exists as a key under SalesChannelPerformances; the id
            // is cast to string to form the field path.
            matchFilters.Add($"salesChannelPerformances.{(string)query.SalesChannelId.Value}", new BsonDocument("$exists", true));
        }

        // Status filter (from product)
        if (query.Statuses?.Any() == true)
        {
            var statusValues = query.Statuses.Select(s => (int)s).ToArray();
            matchFilters.Add("product.status", new BsonDocument("$in", new BsonArray(statusValues)));
        }

        // Website filter (for site-specific queries)
        if (query is SiteProductQuery siteQuery && siteQuery.WebsiteId.IsNotNullOrEmpty())
        {
            matchFilters.Add($"websitePerformances.{(string)siteQuery.WebsiteId.Value}", new BsonDocument("$exists", true));
        }

        // Product IDs filter
        if (query.ProductIds?.Length > 0)
        {
            matchFilters.Add("productId", new BsonDocument("$in", new BsonArray(query.ProductIds)));
        }

        // Category filter (from product)
        if (query.CategoryIds?.Length > 0)
        {
            matchFilters.Add("product.productCategoryId", new BsonDocument("$in", new BsonArray(query.CategoryIds)));
        }

        // Date range filters (from product)
        if (query.CreatedOnUtcFrom.HasValue)
        {
            matchFilters.Add("product.createdOnUtc", new BsonDocument("$gte", query.CreatedOnUtcFrom.Value));
        }

        if (query.CreatedOnUtcTo.HasValue)
        {
            // A lower bound added above shares this document, so both bounds become one range:
            // From 1 Jan and To 31 Jan give {$gte: 1 Jan, $lte: 31 Jan}.
            if (matchFilters.Contains("product.createdOnUtc"))
            {
                matchFilters["product.createdOnUtc"]["$lte"] = query.CreatedOnUtcTo.Value;
            }
            else
            {
                matchFilters.Add("product.createdOnUtc", new BsonDocument("$lte", query.CreatedOnUtcTo.Value));
            }
        }

        // Price range filters (from product)
        if (query.StockUnitPriceFrom.HasValue || query.StockUnitPriceTo.HasValue)
        {
            var priceFilter = new BsonDocument();
            if (query.StockUnitPriceFrom.HasValue)
            {
                priceFilter.Add("$gte", query.StockUnitPriceFrom.Value);
            }
            if (query.StockUnitPriceTo.HasValue)
            {
                priceFilter.Add("$lte", query.StockUnitPriceTo.Value);
            }
            // Either bound alone is allowed; with both, From 10 and To 50 give {$gte: 10, $lte:
            // 50}.
            matchFilters.Add("product.stockUnitPrice", priceFilter);
        }
    }

    private IMongoQuery<ProductPerformance> ApplySorting(IMongoQuery<ProductPerformance> dbQuery, ProductQuery query)
    {
        if (string.IsNullOrEmpty(query.Sort))
        {
            // Default sorting by ProductId
            return dbQuery.OrderByDescending(pp => pp.ProductId);
        }

        // Parse sort properly - handle multiple sort fields
        var sortFields = query.Sort.Split(',');
        // Every listed field, including salescount and unknown names, sorts by ProductId on this
        // path.
        foreach (var sortField in sortFields)
        {
            var trimmedField = sortField.Trim();
            var isDescending = false;
            
            // Check if field has DESC/ASC suffix
            if (trimmedField.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
            {
                isDescending = true;
                // Strips the 5-character " DESC" suffix; a field without a suffix sorts ascending.
                trimmedField = trimmedField.Substring(0, trimmedField.Length - 5).Trim();
            }
            else if (trimmedField.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
            {
                isDescending = false;
                trimmedField = trimmedField.Substring(0, trimmedField.Length - 4).Trim();
            }

            switch (trimmedField.ToLowerInvariant())
            {
                case "productid":
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(pp => pp.ProductId)
                        : dbQuery.OrderBy(pp => pp.ProductId);
                    break;
                case "salescount":
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(pp => pp.ProductId)
                        : dbQuery.OrderBy(pp => pp.ProductId);
                    break;
                default:
                    // Default to ProductId sorting
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(pp => pp.ProductId)
                        : dbQuery.OrderBy(pp => pp.ProductId);
                    break;
            }
        }

        return dbQuery;
    }

    /// <summary>
    /// Builds the $sort document in listing order. Fields mapped to the same key overwrite its
    /// value, so "productid ASC, salescount DESC" sorts ProductId descending only.
    /// </summary>
    private BsonDocument ParseSortExpression(string sortExpression)
    {
        var sortDoc = new BsonDocument();
        
        if (string.IsNullOrEmpty(sortExpression))
        {
            sortDoc.Add("productId", -1);
            return sortDoc;
        }
        
        // Handle multiple sort expressions separated by commas
        var sortFields = sortExpression.Split(',');
        
        foreach (var field in sortFields)
        {
            var trimmedField = field.Trim();
            var order = 1; // Default ascending
            
            // Check if field has DESC/ASC suffix
            if (trimmedField.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
            {
                order = -1; // Descending
                trimmedField = trimmedField.Substring(0, trimmedField.Length - 5).Trim();
            }
            else if (trimmedField.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
            {
                order = 1; // Ascending (default)
                trimmedField = trimmedField.Substring(0, trimmedField.Length - 4).Trim();
            }
            
            // Map field names to database field names
            switch (trimmedField.ToLowerInvariant())
            {
                case "productid":
                    sortDoc["productId"] = order;
                    break;
                case "salescount":
                    // Sales count doesn't exist in join, so prioritize by ProductId
                    sortDoc["productId"] = order;
                    break;
                case "createdonutc":
                    // Fields under product. only exist after the $lookup and $unwind stages, so
                    // this document is valid only in the joined pipeline.
                    sortDoc["product.createdOnUtc"] = order;
                    break;
                case "updatedonutc":
                    sortDoc["product.updatedOnUtc"] = order;
                    break;
                case "stockunitprice":
                    sortDoc["product.stockUnitPrice"] = order;
                    break;
                default:
                    // Default to ProductId sorting
                    sortDoc["productId"] = order;
                    break;
            }
        }

        return sortDoc;
    }
}

// Extension methods to integrate with repository
public static class ProductPerformanceQueryExtensions
{
    public static ProductPerformanceQueryBuilder CreateProductPerformanceQuery(this IMongoQuery<ProductPerformance> query, IMongoCollection<ProductPerformance> collection)
    {
        return new ProductPerformanceQueryBuilder(query, collection);
    }
}
