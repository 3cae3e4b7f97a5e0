namespace TorroZo.Common.Biz.Products;

/// <summary>The data of a product tag (Tag&lt;ProductTagData&gt;): the product it is on.</summary>
public class ProductTagData
{
    public DbObjectId OwnerEntityId { get; set; }
}

public class ProductTagQuery
{
    public DbObjectId? ProductId { get; set; }
    public string? NameKeywords { get; set; }
}
