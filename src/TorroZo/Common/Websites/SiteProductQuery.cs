using TorroZo.Common.Biz.Products;

namespace TorroZo.Common.Websites;

/// <summary>A product query narrowed to one website.</summary>
public class SiteProductQuery : ProductQuery
{
    public DbObjectId? WebsiteId { get; set; }
}
