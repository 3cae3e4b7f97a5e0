/*
 * Records who changed which permissions of a contact within a merchant, and how.
 */
namespace TorroZo.Common.Security;

/// <summary>A record of permissions granted to or revoked from a contact.</summary>
public class PermissionAuditLog : BaseEntity
{
    public DbObjectId ContactId { get; set; }
    public DbObjectId PerformedBy { get; set; }
    public DbObjectId MerchantId { get; set; }
    public PermissionAuditAction Action { get; set; }
    /// <summary>
    /// Both id lists start empty rather than null, so an entry can be read without null checks when
    /// only one side changed.
    /// </summary>
    public List<DbObjectId> GrantedPermissionIds { get; set; } = [];
    public List<DbObjectId> RevokedPermissionIds { get; set; } = [];
    public DateTime CreatedOnUtc { get; set; }
}

public enum PermissionAuditAction
{
    Granted = 1,
    Revoked = 2,
    Changed = 3
}
