namespace TorroZo.Common.Storage;

/// <summary>Media of the old catalogue's products (long product ids).</summary>
public class ProductMediaQuery : EntityQuery
{
    public EntityStatus[]? Statuses { get; set; }
    public long ProductId { get; set; }
}
