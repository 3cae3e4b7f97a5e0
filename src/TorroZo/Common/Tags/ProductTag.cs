using TorroZo.Common.Biz.Products;
using TorroZo.Common.Directory;

namespace TorroZo.Common.Tags;

/// <summary>Query of Tags/TagRepository (old version); it reads no member.</summary>
public class ProductTagQuery : EntityQuery
{
}

/// <summary>Product tags of the main model (Tag&lt;ProductTagData&gt;) under the old version's name.</summary>
public class ProductTagCollection : TagCollection<ProductTagData>
{
}
