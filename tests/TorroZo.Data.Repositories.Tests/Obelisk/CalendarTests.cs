/*
 * Tests calendar and event repositories together. Events are created in a user's calendar, queried
 * by an hour range through either the calendar id or the user id, and soft deleted. A calendar is
 * updated and then read back through the default-calendar lookup. Ids go to the repositories as
 * strings.
 */
using TorroZo.Common.Obelisk.Calendar;
using TorroZo.Data.Repositories.Obelisk.Calendar;

namespace TorroZo.Data.Repositories.Tests.Obelisk;

public class CalendarTests
{
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task EventsOverlappingADateRangeAreFoundByCalendarAndByUser()
    {
        var calendars = new CalendarRepository(_core);
        var events = new CalendarEventRepository(_core);
        var userId = DbObjectId.NewId();
        var calendar = new Calendar { UserId = userId, Name = "Work" };
        Assert.True(await calendars.CreateAsync(calendar));
        // Every event time is an hour offset from this UTC midnight.
        var day = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);

        // Creates and stores one event spanning the given hours, asserting that creation succeeds,
        // and returns it.
        async Task<CalendarEvent> AddAsync(string title, int fromHour, int toHour)
        {
            var added = new CalendarEvent { CalendarId = calendar.Id, Title = title, StartDate = day.AddHours(fromHour), EndDate = day.AddHours(toHour) };
            Assert.True(await events.CreateAsync(added));
            return added;
        }

        // The range is hours 10-20: an event overlaps by its end, by its start, or by covering it.
        await AddAsync("by end", 5, 12);
        await AddAsync("by start", 15, 25);
        await AddAsync("covering", 5, 25);
        // after starts at hour 21, past the range end at hour 20, so it must be excluded.
        await AddAsync("after", 21, 30);
        // cancelled would overlap the range but is deleted before the queries, so it must be
        // excluded as well.
        var cancelled = await AddAsync("cancelled", 11, 12);
        Assert.True(await events.DeleteAsync(cancelled.Id.ToString()));

        string[] expected = ["by end", "by start", "covering"];
        var byCalendar = await events.GetByCalendarIdAndDateRangeAsync(calendar.Id.ToString(), day.AddHours(10), day.AddHours(20));
        Assert.Equal(expected, byCalendar.Select(e => e.Title).Order());
        // The user query finds the same three events even though each event holds only a
        // CalendarId; the link to the user goes through the calendar.
        var byUser = await events.GetByUserIdAndDateRangeAsync(userId.ToString(), day.AddHours(10), day.AddHours(20));
        Assert.Equal(expected, byUser.Select(e => e.Title).Order());

        // Soft delete: gone from lists and ExistsAsync, still readable by id.
        Assert.False(await events.ExistsAsync(cancelled.Id.ToString()));
        Assert.NotNull((await events.GetByIdAsync(cancelled.Id.ToString()))!.DeletedOnUtc);
        // Four undeleted events remain: the three in range plus after.
        Assert.Equal(4, (await events.GetByCalendarIdAsync(calendar.Id.ToString())).Count);
        // The test never sets Uid, so the value checked here is the one read back from the stored
        // event.
        Assert.True(await events.ExistsByUidAsync(byUser[0].Uid, calendar.Id.ToString()));
    }

    [Fact]
    public async Task UpdatedCalendarFieldsAreReadBack()
    {
        var calendars = new CalendarRepository(_core);
        var userId = DbObjectId.NewId().ToString();
        var calendar = new Calendar { UserId = userId, Name = "Home" };
        Assert.True(await calendars.CreateAsync(calendar));
        // A new calendar is not default, so the default lookup returns null until the update.
        Assert.Null(await calendars.GetDefaultCalendarAsync(userId));

        calendar.IsDefault = true;
        calendar.TimeZone = "Europe/Rome";
        calendar.Settings = new() { ["week_start"] = "monday" };
        Assert.True(await calendars.UpdateAsync(calendar));

        var stored = await calendars.GetDefaultCalendarAsync(userId);
        Assert.Equal("Europe/Rome", stored!.TimeZone);
        Assert.Equal("monday", stored.Settings!["week_start"]);
        // After the update, the stored Etag differs from the one the local object holds.
        Assert.NotEqual(calendar.Etag, stored.Etag);
        Assert.True(await calendars.DeleteAsync(calendar.Id.ToString()));
        // After the delete, the calendar no longer counts as existing.
        Assert.False(await calendars.ExistsAsync(calendar.Id.ToString()));
    }
}
