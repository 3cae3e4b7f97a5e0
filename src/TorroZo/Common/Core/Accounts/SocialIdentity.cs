/*
 * A contact's login at an external provider, with the provider's user id, email, use times and
 * optional tokens with their expiry.
 */
namespace TorroZo.Common.Core.Accounts;

/// <summary>A contact's login at an external identity provider.</summary>
public class SocialIdentity : BaseEntity
{
    public DbObjectId ContactId { get; set; }
    public SocialProvider Provider { get; set; }
    public string ProviderUserId { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsActive { get; set; }
    public DateTime LinkedOnUtc { get; set; }
    public DateTime LastUsedUtc { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    /// <summary>
    /// Nullable, like both tokens, so an identity can be stored without token data.
    /// </summary>
    public DateTime? TokenExpiresUtc { get; set; }
}

/// <summary>
/// Values start at 1, so the default value 0 matches no named provider.
/// </summary>
public enum SocialProvider
{
    Google = 1,
    Microsoft = 2,
    Facebook = 3,
    Apple = 4
}
