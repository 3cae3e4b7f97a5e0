using TorroZo.Common.Biz.Products;
using TorroZo.Common.Directory;

namespace TorroZo.Common.Tags;

/// <summary>Query of Tags/TagRepository; it reads no member.</summary>
public class ProductTagQuery : EntityQuery
{
}

/// <summary>Product tags (Tag&lt;ProductTagData&gt;) as Tags/TagRepository returns them.</summary>
public class ProductTagCollection : TagCollection<ProductTagData>
{
}
