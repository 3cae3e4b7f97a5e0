namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// A mail account's login: PasswordHash holds "salt:hash" from MailUserRepository.HashPassword,
/// and five failed logins lock the account for 30 minutes.
/// </summary>
public class MailUser : BaseEntity
{
    [DbColumn("username")] public string Username { get; set; }
    [DbColumn("email_address")] public string EmailAddress { get; set; }
    [DbColumn("display_name")] public string DisplayName { get; set; }
    [DbColumn("password_hash")] public string PasswordHash { get; set; }
    [DbColumn("is_active")] public bool IsActive { get; set; }
    [DbColumn("is_admin")] public bool IsAdmin { get; set; }
    [DbColumn("failed_login_attempts")] public int FailedLoginAttempts { get; set; }
    [DbColumn("account_locked_until")] public DateTime? AccountLockedUntil { get; set; }
    [DbColumn("last_login_date")] public DateTime? LastLoginDate { get; set; }
    [DbColumn("created_date")] public DateTime CreatedDate { get; set; }
}
