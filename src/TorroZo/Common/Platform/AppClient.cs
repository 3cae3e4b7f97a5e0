namespace TorroZo.Common.Platform;

/// <summary>A client application allowed to call the platform; its secret is kept only as a hash.</summary>
public class AppClient : BaseEntity
{
    public string ClientId { get; set; } = "";
    public string ClientSecretHash { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public AppClientType ClientType { get; set; }
    public List<string>? GrantTypes { get; set; }
    public List<string>? Scopes { get; set; }
    public List<string>? RedirectUris { get; set; }
    public int AccessTokenLifetimeSeconds { get; set; }
    public int RefreshTokenLifetimeSeconds { get; set; }
    public int RateLimitPerSecond { get; set; }
    public DbObjectId? OwnerMerchantId { get; set; }
    public DbObjectId? OwnerCustomerId { get; set; }
    public DbObjectId? AssociatedWebsiteId { get; set; }
    public DbObjectId? AssociatedSalesChannelId { get; set; }
    public DbObjectId? CreatedByContactId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public DateTime? LastUsedOnUtc { get; set; }

    /// <summary>A new client is active until it is deactivated.</summary>
    public bool IsActive { get; set; } = true;
}

public enum AppClientType
{
    OeInternal = 1,
    Merchant = 2,
    Customer = 3,
    ThirdParty = 4
}

/// <summary>What a new app client is created from.</summary>
public class CreateAppClientRequest
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public AppClientType ClientType { get; set; }
    public List<string>? GrantTypes { get; set; }
    public List<string>? Scopes { get; set; }
    public List<string>? RedirectUris { get; set; }
    public int AccessTokenLifetimeSeconds { get; set; }
    public int RefreshTokenLifetimeSeconds { get; set; }
    public int RateLimitPerSecond { get; set; }
    public DbObjectId? OwnerMerchantId { get; set; }
    public DbObjectId? OwnerCustomerId { get; set; }
    public DbObjectId? AssociatedWebsiteId { get; set; }
    public DbObjectId? AssociatedSalesChannelId { get; set; }
    public DbObjectId? CreatedByContactId { get; set; }
}

/// <summary>The created client and its plain secret, which is given out only here.</summary>
public class CreateAppClientResponse
{
    public AppClient AppClient { get; set; } = new();
    public string ClientSecret { get; set; } = "";
}
