/*
 * Builds a MongoDB filter from a variant query and returns one page of matching product variants.
 * A positive product id is required. Status always gets a condition, while the barcode-or-SKU and
 * name filters are added only when supplied. The top-level keys combine as an implicit AND.
 */
using System.Text.RegularExpressions;
using MongoDB.Driver;
using TorroZo.Common.Products;

namespace TorroZo.Data.Repositories.Products;

public class ProductVariantRepository : DataRepository
{
    public ProductVariantRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<ProductVariantCollection> GetProductVariantsAsync(ProductVariantQuery productVariantQuery)
    {
        if (productVariantQuery.ProductId <= 0)
        {
            throw new InvalidOperationException("invalid product id");
        }

        var conditions = new Dictionary<string, object>();
        // Null or empty Statuses falls back to active variants only; otherwise status must equal
        // one of the listed values, compared as integers.
        if (productVariantQuery.Statuses is { Length: > 0 })
        {
            conditions["status"] = new Dictionary<string, object>()
            {
                ["$in"] = productVariantQuery.Statuses.Select(c => (int)c).ToArray()
            };
        }
        else
        {
            conditions["status"] = (int)(EntityStatus.Active);
        }

        if (productVariantQuery.ProductId > 0)
        {
            conditions["productId"] = productVariantQuery.ProductId;
        }

        if (productVariantQuery.BarcodeOrSku.IsNotNullOrEmpty())
        {
            // Escaping makes the input match literally as a case-insensitive substring, so "A.1"
            // matches only a real dot, and "ab" matches "XAB-1".
            var barcodeOrSkuPattern = Regex.Escape(productVariantQuery.BarcodeOrSku);
            // A match on either barcode or sku is enough; this alternative still ANDs with the
            // status, product and name conditions.
            conditions["$or"] = new Dictionary<string, object>[]
            {
                new Dictionary<string, object>
                {
                    ["barcode"] = new Dictionary<string, object>()
                    {
                        ["$regex"] = barcodeOrSkuPattern,
                        ["$options"] = "i"
                    }
                },
                new Dictionary<string, object>
                {
                    ["sku"] = new Dictionary<string, object>()
                    {
                        ["$regex"] = barcodeOrSkuPattern,
                        ["$options"] = "i"
                    }
                }
            };
        }

        if (productVariantQuery.NameKeywords.IsNotNullOrEmpty())
        {
            // Name matching is a literal, case-insensitive substring match, like the barcode and
            // SKU search.
            conditions["name"] = new Dictionary<string, object>()
            {
                ["$regex"] = Regex.Escape(productVariantQuery.NameKeywords),
                ["$options"] = "i"
            };
        }

        // Paging is zero-based: PageIndex 2 with PageSize 20 skips 40 and returns items 41 to 60.
        // No sort is applied, so page contents follow the database's natural order.
        var productVariants = await DbCentre.ProductVariants
            .Query(conditions)
            .Skip(productVariantQuery.PageIndex * productVariantQuery.PageSize)
            .Limit(productVariantQuery.PageSize)
            .ToListAsync();
        var collection = new ProductVariantCollection();
        collection.AddRange(productVariants);
        return collection;
    }
}
