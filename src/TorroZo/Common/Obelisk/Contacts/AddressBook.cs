/*
 * Maps an address book to a stored document. Its shared fields use the same DbColumn names as
 * Calendar: user_id, name, etag, sync_token and the others.
 */
namespace TorroZo.Common.Obelisk.Contacts;

/// <summary>A user's address book (CardDAV); fields are stored under snake_case names.</summary>
public class AddressBook : BaseEntity
{
    [DbColumn("user_id")] public DbObjectId UserId { get; set; }
    /// <summary>
    /// Like the other non-nullable strings here, this has no initializer, so it is null on a new
    /// instance until set.
    /// </summary>
    [DbColumn("name")] public string Name { get; set; }
    [DbColumn("description")] public string Description { get; set; }
    [DbColumn("color")] public string Color { get; set; }
    [DbColumn("is_default")] public bool IsDefault { get; set; }
    [DbColumn("is_public")] public bool IsPublic { get; set; }
    [DbColumn("is_read_only")] public bool IsReadOnly { get; set; }
    [DbColumn("etag")] public string Etag { get; set; }
    [DbColumn("sync_token")] public string SyncToken { get; set; }
    [DbColumn("created_on_utc")] public DateTime CreatedOnUtc { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
}
