/*
 * Maps one calendar event to a stored document through DbColumn names and links it to its calendar
 * by CalendarId. It keeps the event's recurrence data, text properties, string lists and times.
 */
namespace TorroZo.Common.Obelisk.Calendar;

/// <summary>An event of a calendar (iCalendar VEVENT); soft-deleted when DeletedOnUtc is set.</summary>
public class CalendarEvent : BaseEntity
{
    [DbColumn("calendar_id")] public DbObjectId CalendarId { get; set; }
    /// <summary>
    /// Uid, Title and the other non-nullable strings have no initializer, so they are null on a new
    /// event until set.
    /// </summary>
    [DbColumn("uid")] public string Uid { get; set; }
    [DbColumn("title")] public string Title { get; set; }
    [DbColumn("description")] public string Description { get; set; }
    [DbColumn("location")] public string Location { get; set; }
    [DbColumn("organizer")] public string? Organizer { get; set; }
    /// <summary>
    /// An unset StartDate or EndDate is default(DateTime), 0001-01-01, not a null.
    /// </summary>
    [DbColumn("start_date")] public DateTime StartDate { get; set; }
    [DbColumn("end_date")] public DateTime EndDate { get; set; }
    [DbColumn("is_all_day")] public bool IsAllDay { get; set; }
    /// <summary>
    /// Nullable, as are the recurrence end date and exceptions, so an event can leave all three
    /// null.
    /// </summary>
    [DbColumn("recurrence_rule")] public string? RecurrenceRule { get; set; }
    [DbColumn("recurrence_end_date")] public DateTime? RecurrenceEndDate { get; set; }
    [DbColumn("recurrence_exceptions")] public List<DateTime>? RecurrenceExceptions { get; set; }

    /// <summary>iCalendar STATUS: CONFIRMED, TENTATIVE or CANCELLED.</summary>
    [DbColumn("status")] public string? Status { get; set; }

    /// <summary>iCalendar CLASS: PUBLIC, PRIVATE or CONFIDENTIAL.</summary>
    [DbColumn("visibility")] public string? Visibility { get; set; }

    /// <summary>iCalendar TRANSP: OPAQUE or TRANSPARENT.</summary>
    [DbColumn("transparency")] public string? Transparency { get; set; }

    /// <summary>
    /// Nullable, so a missing priority stays distinct from a priority of 0.
    /// </summary>
    [DbColumn("priority")] public int? Priority { get; set; }
    /// <summary>
    /// These five lists hold plain strings and are each nullable, so a loaded event may have any of
    /// them null rather than empty.
    /// </summary>
    [DbColumn("categories")] public List<string>? Categories { get; set; }
    [DbColumn("resources")] public List<string>? Resources { get; set; }
    [DbColumn("attendees")] public List<string>? Attendees { get; set; }
    [DbColumn("alarms")] public List<string>? Alarms { get; set; }
    [DbColumn("attachments")] public List<string>? Attachments { get; set; }
    [DbColumn("ical_data")] public string? IcalData { get; set; }
    [DbColumn("time_zone")] public string? TimeZone { get; set; }
    [DbColumn("language")] public string? Language { get; set; }
    [DbColumn("etag")] public string Etag { get; set; }
    /// <summary>
    /// Three times are stored in separate columns, and setting one of them leaves the others
    /// unchanged.
    /// </summary>
    [DbColumn("created_on_utc")] public DateTime CreatedOnUtc { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
    [DbColumn("last_modified")] public DateTime LastModified { get; set; }
    [DbColumn("deleted_on_utc")] public DateTime? DeletedOnUtc { get; set; }
}
