/*
 * Maps a calendar to a stored document, each property to the name in its DbColumn attribute.
 */
namespace TorroZo.Common.Obelisk.Calendar;

/// <summary>
/// A user's calendar (CalDAV). Obelisk entities store their fields under snake_case names, the
/// names the repositories' update dictionaries write.
/// </summary>
public class Calendar : BaseEntity
{
    [DbColumn("user_id")] public DbObjectId UserId { get; set; }
    /// <summary>
    /// Name and the other non-nullable strings have no initializer, so they are null on a new
    /// Calendar until set. Renaming a property keeps its stored name, but editing an attribute
    /// string stops it matching stored data.
    /// </summary>
    [DbColumn("name")] public string Name { get; set; }
    [DbColumn("description")] public string Description { get; set; }
    [DbColumn("color")] public string Color { get; set; }
    [DbColumn("is_default")] public bool IsDefault { get; set; }
    [DbColumn("is_public")] public bool IsPublic { get; set; }
    [DbColumn("is_read_only")] public bool IsReadOnly { get; set; }
    [DbColumn("time_zone")] public string TimeZone { get; set; }
    [DbColumn("language")] public string Language { get; set; }
    /// <summary>
    /// Permissions and Settings are nullable, so code reading a loaded calendar must allow for
    /// either being null.
    /// </summary>
    [DbColumn("permissions")] public List<string>? Permissions { get; set; }
    [DbColumn("settings")] public Dictionary<string, string>? Settings { get; set; }
    [DbColumn("etag")] public string Etag { get; set; }
    [DbColumn("sync_token")] public string SyncToken { get; set; }
    [DbColumn("created_on_utc")] public DateTime CreatedOnUtc { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
}
