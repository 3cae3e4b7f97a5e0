namespace TorroZo.Common.Directory;

/// <summary>
/// A named tag owned by a merchant, carrying data of its kind in TagData: brands
/// (Tag&lt;BrandData&gt;), product tags (Tag&lt;ProductTagData&gt;) and customer groups
/// (Tag&lt;CustomerGroupData&gt;). Each kind is stored in its own collection (tag_branddata ...).
/// </summary>
public class Tag<T> : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public T? TagData { get; set; }
    public ObjectStatus Status { get; set; } = ObjectStatus.Active;
}

public class TagCollection<T> : EntityCollection<Tag<T>>
{
}
