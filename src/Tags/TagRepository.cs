/*
 * Returns an empty product tag collection for every query, without reading any store.
 */
using TorroZo.Common.Tags;

namespace TorroZo.Data.Repositories.Tags
{
    public class TagRepository : DataRepository
    {
        public TagRepository(OeCore oeCore) : base(oeCore)
        {
        }

        public async Task<ProductTagCollection> GetProductTagsAsync(ProductTagQuery productTagQuery)
        {
            return new ProductTagCollection();
        }
    }
}
