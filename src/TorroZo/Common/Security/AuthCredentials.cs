/*
 * Holds one contact's authentication state. Email verification and password reset each pair a
 * token with its own nullable expiry. RefreshToken has no expiry field here, and lockout uses
 * LockoutEnabled, LockoutEndUtc and AccessFailedCount together.
 */
namespace TorroZo.Common.Security;

/// <summary>A contact's login state: one-time tokens (stored hashed), lockout and login counts.</summary>
public class AuthCredentials : BaseEntity
{
    public DbObjectId ContactId { get; set; }
    public string? EmailVerificationToken { get; set; }
    public DateTime? EmailVerificationExpiresUtc { get; set; }
    public string? PasswordResetToken { get; set; }
    public DateTime? PasswordResetExpiresUtc { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? LockoutEndUtc { get; set; }
    public bool LockoutEnabled { get; set; }
    public int AccessFailedCount { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public int LoginCount { get; set; }
}
