namespace TorroZo.Common.Biz.Campaigns;

/// <summary>
/// A promotion code a merchant runs between two dates, optionally with a use limit. Not a
/// BaseEntity, so the driver's own mapping stores it (PascalCase names): the entity convention
/// gives int members a null-tolerant serializer, and the driver then refuses the filter that
/// compares CurrentUses with MaxUses.Value (two fields serialized differently).
/// </summary>
public class Promotion
{
    public DbObjectId Id { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsActive { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int? MaxUses { get; set; }
    public int CurrentUses { get; set; }
    public int Priority { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
