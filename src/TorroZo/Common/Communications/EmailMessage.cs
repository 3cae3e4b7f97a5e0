/*
 * Describes a stored email message with its folder, sender, labels and read and star flags, a
 * sender or recipient type, the folder enum, and a collection of messages.
 */
namespace TorroZo.Common.Communications;

/// <summary>A message of an email account; DeletedAt marks a message deleted from the trash.</summary>
public class EmailMessage : BaseEntity
{
    public DbObjectId AccountId { get; set; }
    public string ThreadId { get; set; } = "";
    public EmailFolder Folder { get; set; }
    /// <summary>
    /// Starts as an empty EmailAddress, so From is never null on a new message.
    /// </summary>
    public EmailAddress From { get; set; } = new();
    public string Subject { get; set; } = "";
    public string? BodyPlainText { get; set; }
    public string? Snippet { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> Labels { get; set; } = [];
    public bool IsRead { get; set; }
    public bool IsStarred { get; set; }
    public DateTime ReceivedAt { get; set; }
    /// <summary>
    /// Nullable, unlike IsRead, so an unread message can have no read time.
    /// </summary>
    public DateTime? ReadAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>A sender or recipient.</summary>
public class EmailAddress
{
    public string Email { get; set; } = "";
    public string? Name { get; set; }
}

public enum EmailFolder
{
    /// <summary>
    /// Inbox is 0, so a message whose folder is not set is in the Inbox.
    /// </summary>
    Inbox = 0,
    Sent = 1,
    Drafts = 2,
    Archive = 3,
    Spam = 4,
    Trash = 5
}

public class EmailMessageCollection : EntityCollection<EmailMessage>
{
}
