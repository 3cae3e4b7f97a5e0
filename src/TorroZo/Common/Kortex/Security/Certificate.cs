namespace TorroZo.Common.Kortex.Security;

/// <summary>A TLS certificate. IsActive marks the served one; Status and ExpiresAt drive renewal.</summary>
public class Certificate : BaseEntity
{
    public string CommonName { get; set; } = string.Empty;
    public DateTime ValidTo { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsActive { get; set; }
    public EntityStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
