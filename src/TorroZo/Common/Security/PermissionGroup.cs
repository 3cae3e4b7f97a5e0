namespace TorroZo.Common.Security;

/// <summary>A group of permissions, identified by its code.</summary>
public class PermissionGroup : BaseEntity
{
    public string Code { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
}
