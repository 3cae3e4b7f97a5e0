namespace TorroZo.Common.Security;

/// <summary>A permission, identified by its code.</summary>
public class Permission : BaseEntity
{
    public string Code { get; set; } = "";
    public string Category { get; set; } = "";
    public string Module { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public bool IsSystemProtected { get; set; }
    public ProtectionLevel ProtectionLevel { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>How far a permission is protected; Full and above cannot be deleted.</summary>
public enum ProtectionLevel
{
    None = 0,
    Partial = 1,
    Full = 2
}
