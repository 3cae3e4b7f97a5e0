namespace TorroZo.Common.Products;

/// <summary>A file of an old-catalogue product (long ids), read by Storage/ProductMediaRepository.</summary>
public class ProductMedia : BaseEntity
{
    public EntityStatus Status { get; set; }
    public long ProductId { get; set; }
    public long FileItemId { get; set; }
}

public class ProductMediaCollection : EntityCollection<ProductMedia>
{
}
