/*
 * Reads and writes calendar event documents in a MongoDB collection obtained from DbCentre,
 * matching events by id, by uid within a calendar, by calendar, and by overlap with a date window.
 * Every method catches any exception and turns it into null, an empty list or false, so callers
 * cannot tell a failed query from a missing record. Writes stamp the modification times and a
 * fresh GUID etag on the passed object before storing it. Deletion is soft: DeleteAsync loads the
 * event, sets DeletedOnUtc and saves it through UpdateAsync. The list and exists queries then skip
 * that event, while the two single-event lookups still return it.
 */
#region

using System.Linq.Expressions;
using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Calendar;
using TorroZo.Restme.MongoDb;

#endregion

namespace TorroZo.Data.Repositories.Obelisk.Calendar;

public class CalendarEventRepository : DataRepository
{
    public CalendarEventRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Looks up one event by comparing the stored id's string form with id. Soft-deleted events are
    /// returned too, so callers that must ignore them need to check DeletedOnUtc or use
    /// ExistsAsync.
    /// </summary>
    public async Task<CalendarEvent?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<CalendarEvent>(DbCentre.GetCollection<CalendarEvent>())
                                      .Query(e => e.Id.ToString() == id)
                                      .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            // Null covers both "no such event" and any failure of the query.
            return null;
        }
    }

    /// <summary>
    /// A uid only identifies an event within one calendar here, so both the uid and the calendar id
    /// must match. Like GetByIdAsync, it does not exclude soft-deleted events.
    /// </summary>
    public async Task<CalendarEvent?> GetByUidAsync(string uid, string calendarId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<CalendarEvent>(DbCentre.GetCollection<CalendarEvent>())
                                      .Query(e => e.Uid == uid && e.CalendarId.ToString() == calendarId)
                                      .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns every event of the calendar that has no DeletedOnUtc, with no date limit.
    /// </summary>
    public async Task<List<CalendarEvent>> GetByCalendarIdAsync(string calendarId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<CalendarEvent>(DbCentre.GetCollection<CalendarEvent>())
                                       .Query(e => e.CalendarId.ToString() == calendarId && 
                                                   !e.DeletedOnUtc.HasValue)
                                       .ToListAsync();
        }
        catch (Exception)
        {
            return new List<CalendarEvent>();
        }
    }

    /// <summary>
    /// An event is kept when its start lies in the window, its end lies in the window, or it spans
    /// the whole window, and all bounds are inclusive. With a window of day 10 to day 20, an event
    /// from day 5 to day 12 matches by its end, one from day 15 to day 25 by its start, and one
    /// from day 5 to day 25 by the third clause. One from day 1 to day 9 matches none.
    /// </summary>
    public async Task<List<CalendarEvent>> GetByCalendarIdAndDateRangeAsync(string calendarId, 
                                                                           DateTime startDate, 
                                                                           DateTime endDate, 
                                                                           CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<CalendarEvent>(DbCentre.GetCollection<CalendarEvent>())
                                       .Query(e => e.CalendarId.ToString() == calendarId && 
                                                   !e.DeletedOnUtc.HasValue &&
                                                   ((e.StartDate >= startDate && e.StartDate <= endDate) ||
                                                    (e.EndDate >= startDate && e.EndDate <= endDate) ||
                                                    (e.StartDate <= startDate && e.EndDate >= endDate)))
                                       .ToListAsync();
        }
        catch (Exception)
        {
            return new List<CalendarEvent>();
        }
    }

    /// <summary>
    /// Applies the same overlap rule as GetByCalendarIdAndDateRangeAsync across every calendar
    /// whose UserId matches, and those calendars are found by a first query on the calendar
    /// collection.
    /// </summary>
    public async Task<List<CalendarEvent>> GetByUserIdAndDateRangeAsync(string userId, 
                                                                       DateTime startDate, 
                                                                       DateTime endDate, 
                                                                       CancellationToken cancellationToken = default)
    {
        try
        {
            // First get all calendars for the user
            var calendars = await new MongoQuery<Common.Obelisk.Calendar.Calendar>(DbCentre.GetCollection<Common.Obelisk.Calendar.Calendar>())
                                  .Query(c => c.UserId.ToString() == userId)
                                  .ToListAsync();

            // The ids are turned into strings so they can be compared with the string form of each
            // event's CalendarId in the second query.
            var calendarIds = calendars.Select(c => c.Id.ToString()).ToList();

            // A user with no calendars gets an empty list without the event query being run.
            if (!calendarIds.Any())
            {
                return new List<CalendarEvent>();
            }

            return await new MongoQuery<CalendarEvent>(DbCentre.GetCollection<CalendarEvent>())
                                       .Query(e => calendarIds.Contains(e.CalendarId.ToString()) && 
                                                   !e.DeletedOnUtc.HasValue &&
                                                   ((e.StartDate >= startDate && e.StartDate <= endDate) ||
                                                    (e.EndDate >= startDate && e.EndDate <= endDate) ||
                                                    (e.StartDate <= startDate && e.EndDate >= endDate)))
                                       .ToListAsync();
        }
        catch (Exception)
        {
            return new List<CalendarEvent>();
        }
    }

    /// <summary>
    /// Mutates the passed event before inserting it. The creation and modification times come from
    /// separate UtcNow reads, so they can differ by a few ticks, and these values stay on the
    /// object even if the insert then fails.
    /// </summary>
    public async Task<bool> CreateAsync(CalendarEvent calendarEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            calendarEvent.CreatedOnUtc = DateTime.UtcNow;
            calendarEvent.ModifiedOnUtc = DateTime.UtcNow;
            calendarEvent.LastModified = DateTime.UtcNow;
            calendarEvent.Etag = Guid.NewGuid().ToString();

            // A missing or empty Uid is replaced by a new GUID string, so every event stored
            // through here has a uid, while a uid supplied by the caller is kept as given.
            if (string.IsNullOrEmpty(calendarEvent.Uid))
            {
                calendarEvent.Uid = Guid.NewGuid().ToString();
            }

            await DbCentre.GetCollection<CalendarEvent>()
                          .InsertOneAsync(calendarEvent, null, cancellationToken);
            // True means the insert returned without throwing, and any exception, including one
            // from cancellation, yields false.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds an update from a fixed set of stored field names and matches the document on Id. The
    /// creation time, uid, calendar id and the id itself are not in the set, so they are not passed
    /// to the update.
    /// </summary>
    public async Task<bool> UpdateAsync(CalendarEvent calendarEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            // The new times and etag are written to the passed object as well as into the update,
            // so the caller sees the values that were sent.
            calendarEvent.ModifiedOnUtc = DateTime.UtcNow;
            calendarEvent.LastModified = DateTime.UtcNow;
            calendarEvent.Etag = Guid.NewGuid().ToString();

            // Create update fields dictionary
            var updateFields = new Dictionary<string, object>
            {
                ["title"] = calendarEvent.Title,
                ["description"] = calendarEvent.Description,
                ["location"] = calendarEvent.Location,
                ["organizer"] = calendarEvent.Organizer,
                ["start_date"] = calendarEvent.StartDate,
                ["end_date"] = calendarEvent.EndDate,
                ["is_all_day"] = calendarEvent.IsAllDay,
                ["recurrence_rule"] = calendarEvent.RecurrenceRule,
                ["recurrence_end_date"] = calendarEvent.RecurrenceEndDate,
                ["recurrence_exceptions"] = calendarEvent.RecurrenceExceptions,
                ["status"] = calendarEvent.Status,
                ["visibility"] = calendarEvent.Visibility,
                ["transparency"] = calendarEvent.Transparency,
                ["priority"] = calendarEvent.Priority,
                ["categories"] = calendarEvent.Categories,
                ["resources"] = calendarEvent.Resources,
                ["attendees"] = calendarEvent.Attendees,
                ["alarms"] = calendarEvent.Alarms,
                ["attachments"] = calendarEvent.Attachments,
                ["ical_data"] = calendarEvent.IcalData,
                ["time_zone"] = calendarEvent.TimeZone,
                ["language"] = calendarEvent.Language,
                ["modified_on_utc"] = calendarEvent.ModifiedOnUtc,
                ["last_modified"] = calendarEvent.LastModified,
                ["etag"] = calendarEvent.Etag,
                ["deleted_on_utc"] = calendarEvent.DeletedOnUtc
            };

            var result = await new MongoQuery<CalendarEvent>(DbCentre.GetCollection<CalendarEvent>())
                               .Query(e => e.Id == calendarEvent.Id)
                               .UpdateOneAsync(updateFields);

            // Success needs ModifiedCount above zero, so an id that matches no document gives
            // false.
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Performs a soft delete by loading the event with GetByIdAsync, which also finds
    /// already-deleted events. Deleting the same event twice therefore sets a new DeletedOnUtc and
    /// still returns true when the update goes through.
    /// </summary>
    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            var calendarEvent = await GetByIdAsync(id, cancellationToken);

            if (calendarEvent == null)
            {
                // An unknown id and a lookup that failed and returned null both give false here.
                return false;
            }

            // Soft delete
            calendarEvent.DeletedOnUtc = DateTime.UtcNow;
            calendarEvent.ModifiedOnUtc = DateTime.UtcNow;
            calendarEvent.LastModified = DateTime.UtcNow;
            calendarEvent.Etag = Guid.NewGuid().ToString();

            // UpdateAsync stamps the modification times and etag again, so the stored values are
            // the ones from that call. DeletedOnUtc reaches the store through the deleted_on_utc
            // entry of that update.
            return await UpdateAsync(calendarEvent, cancellationToken);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike GetByIdAsync, this treats a soft-deleted event as absent.
    /// </summary>
    public async Task<bool> ExistsAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<CalendarEvent>(DbCentre.GetCollection<CalendarEvent>())
                               .Query(e => e.Id.ToString() == id && !e.DeletedOnUtc.HasValue)
                               .AnyAsync();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True only for a live event with this uid in this calendar, so a soft-deleted one with the
    /// same uid gives false.
    /// </summary>
    public async Task<bool> ExistsByUidAsync(string uid, string calendarId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<CalendarEvent>(DbCentre.GetCollection<CalendarEvent>())
                               .Query(e => e.Uid == uid && 
                                           e.CalendarId.ToString() == calendarId && 
                                           !e.DeletedOnUtc.HasValue)
                               .AnyAsync();
        }
        catch (Exception)
        {
            return false;
        }
    }
}
