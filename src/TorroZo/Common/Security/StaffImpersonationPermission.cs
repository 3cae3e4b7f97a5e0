namespace TorroZo.Common.Security;

/// <summary>
/// Lets a staff member act as a merchant, within an optional validity window (from inclusive,
/// until exclusive, UTC).
/// </summary>
public class StaffImpersonationPermission : BaseEntity
{
    public DbObjectId StaffContactId { get; set; }
    public DbObjectId TargetMerchantId { get; set; }
    public DbObjectId? AllowedTargetContactId { get; set; }
    public StaffImpersonationAccessLevel AccessLevel { get; set; }
    public bool IsActive { get; set; }
    public DateTime? ValidFromUtc { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
    public DbObjectId? GrantedByContactId { get; set; }
    public DateTime GrantedOnUtc { get; set; }
    public string? Reason { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime ModifiedOnUtc { get; set; }
}

public enum StaffImpersonationAccessLevel
{
    ReadOnly = 1,
    ReadWrite = 2,
    Full = 3
}
