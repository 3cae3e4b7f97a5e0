namespace TorroZo.Common.Kortex.Security;

/// <summary>A security rule; only its status is queried.</summary>
public class SecurityRule : BaseEntity
{
    public EntityStatus Status { get; set; }
}
