/*
 * Loads active product tags, optionally restricted to one owning product and to names containing a
 * keyword, each filter applied only when its query field is set, and returns them ordered by name
 * in a new tag collection.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Products;

public class TagRepository : DataRepository
{
    public TagRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<TagCollection<ProductTagData>> GetProductTagsAsync(ProductTagQuery productTagQuery)
    {
        var query = DbCentre.ProductTags
            .Where(t => t.Status == GeneralStatus.Active);

        if (productTagQuery.ProductId.IsNotNullOrEmpty())
        {
            // Tags without tag data are excluded whenever a product id is given.
            query = query.Where(t =>
                t.TagData != null && t.TagData.OwnerEntityId == productTagQuery.ProductId);
        }

        if (productTagQuery.NameKeywords.IsNotNullOrEmpty())
        {
            query = query.Where(t => t.Name.Contains(productTagQuery.NameKeywords));
        }

        var list = await query.OrderBy(t => t.Name).ToListAsync();
        var result = new TagCollection<ProductTagData>();

        result.AddRange(list);

        return result;
    }
}
