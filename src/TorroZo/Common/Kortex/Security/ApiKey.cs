namespace TorroZo.Common.Kortex.Security;

/// <summary>An API key of a user and account, found by its public KeyId.</summary>
public class ApiKey : BaseEntity
{
    public string KeyId { get; set; } = string.Empty;
    public DbObjectId UserId { get; set; }
    public DbObjectId AccountId { get; set; }
    public ApiKeyStatus Status { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public long RequestCount { get; set; }

    /// <summary>Null for a key that never expires.</summary>
    public DateTime? ExpiresAt { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public enum ApiKeyStatus
{
    Active = 1,
    Revoked = 2,
    Expired = 3
}
