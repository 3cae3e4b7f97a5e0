namespace TorroZo.Common.Websites;

/// <summary>
/// A merchant's banner shown at a placement ("home" ...) while active and inside its optional
/// StartDate..EndDate window, with its impression and click counters.
/// </summary>
public class Banner : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Placement { get; set; } = "";
    public string Title { get; set; } = "";
    public bool IsActive { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int SortOrder { get; set; }
    public int ImpressionCount { get; set; }
    public int ClickCount { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
