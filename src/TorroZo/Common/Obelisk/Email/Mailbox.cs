/*
 * Maps a mailbox to a stored document through DbColumn names and ties it to a user by UserId.
 */
namespace TorroZo.Common.Obelisk.Email;

/// <summary>A user's mailbox and the bytes its messages use.</summary>
public class Mailbox : BaseEntity
{
    [DbColumn("user_id")] public DbObjectId UserId { get; set; }
    [DbColumn("email_address")] public string EmailAddress { get; set; }
    [DbColumn("display_name")] public string DisplayName { get; set; }
    /// <summary>
    /// A long, so totals above 2,147,483,647 bytes still fit.
    /// </summary>
    [DbColumn("used_size")] public long UsedSize { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
    [DbColumn("updated_at")] public DateTime UpdatedAt { get; set; }
}
