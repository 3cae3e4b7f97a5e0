/*
 * Stores, per PlatformRole, the permission ids that role starts with, plus who last modified the
 * template.
 */
using TorroZo.Common.Platform;

namespace TorroZo.Common.Security;

/// <summary>The permissions a platform role starts with.</summary>
public class RolePermissionTemplate : BaseEntity
{
    public PlatformRole Role { get; set; }
    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public List<DbObjectId> PermissionIds { get; set; } = [];
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
    public DbObjectId? ModifiedBy { get; set; }
}
