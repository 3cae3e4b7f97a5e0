namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// A message stored in a mailbox; Size is in bytes. Stored apart from the Communications area's
/// EmailMessage, which has the same class name.
/// </summary>
[DbCollection("obeliskemailmessage")]
public class EmailMessage : BaseEntity
{
    [DbColumn("mailbox_id")] public DbObjectId MailboxId { get; set; }
    [DbColumn("message_id")] public string MessageId { get; set; }
    [DbColumn("subject")] public string Subject { get; set; }
    [DbColumn("from_address")] public string FromAddress { get; set; }
    [DbColumn("from_name")] public string FromName { get; set; }
    [DbColumn("body_text")] public string BodyText { get; set; }
    [DbColumn("body_html")] public string BodyHtml { get; set; }
    [DbColumn("size")] public long Size { get; set; }
    [DbColumn("is_deleted")] public bool IsDeleted { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
}
