namespace TorroZo.Common.Kortex.Security;

/// <summary>A block on an IP address, permanent when ExpiresAt is null.</summary>
public class IpBlockRule : BaseEntity
{
    public string IpAddress { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime BlockedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? UnblockedAt { get; set; }
    public EntityStatus Status { get; set; }
}
