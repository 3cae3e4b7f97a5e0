namespace TorroZo.Common.Kortex.Security;

/// <summary>An issued JWT, found by its TokenId (the jti claim).</summary>
public class JwtToken : BaseEntity
{
    public string TokenId { get; set; } = string.Empty;
    public DbObjectId UserId { get; set; }
    public JwtTokenStatus Status { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public enum JwtTokenStatus
{
    Active = 1,
    Revoked = 2,
    Expired = 3
}
