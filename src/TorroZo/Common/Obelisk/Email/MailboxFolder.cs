namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// A folder of a mailbox (IMAP). Path is the full name; a top-level folder has no ParentPath
/// (null or empty) and an empty ParentFolderId. Soft-deleted through IsDeleted.
/// </summary>
public class MailboxFolder : BaseEntity
{
    [DbColumn("mailbox_id")] public DbObjectId MailboxId { get; set; }
    [DbColumn("parent_folder_id")] public DbObjectId ParentFolderId { get; set; }
    [DbColumn("name")] public string Name { get; set; }
    [DbColumn("path")] public string Path { get; set; }
    [DbColumn("parent_path")] public string? ParentPath { get; set; }
    [DbColumn("sort_order")] public int SortOrder { get; set; }
    [DbColumn("is_active")] public bool IsActive { get; set; }
    [DbColumn("is_subscribed")] public bool IsSubscribed { get; set; }
    [DbColumn("is_deleted")] public bool IsDeleted { get; set; }
    [DbColumn("created_on_utc")] public DateTime CreatedOnUtc { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
    [DbColumn("created_at")] public DateTime CreatedAt { get; set; }
    [DbColumn("updated_at")] public DateTime UpdatedAt { get; set; }
}
