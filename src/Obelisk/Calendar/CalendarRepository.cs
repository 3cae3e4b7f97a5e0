/*
 * Reads and writes calendar documents in a MongoDB collection from DbCentre, looking them up by
 * id, by owning user and by the user's default flag. Every method catches any exception and
 * answers null, an empty list or false instead. CreateAsync stamps times, an etag and a sync token
 * on the passed calendar. UpdateAsync sends a fixed set of fields keyed on Id together with a new
 * time and etag, and DeleteAsync removes the document outright rather than marking it.
 */
#region

using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Calendar;
using TorroZo.Restme.MongoDb;

#endregion

namespace TorroZo.Data.Repositories.Obelisk.Calendar;

public class CalendarRepository : DataRepository
{
    public CalendarRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Matches on the string form of the stored id, and null means either no such calendar or a
    /// failed query.
    /// </summary>
    public async Task<Common.Obelisk.Calendar.Calendar?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<Common.Obelisk.Calendar.Calendar>(DbCentre.GetCollection<Common.Obelisk.Calendar.Calendar>())
                                 .Query(c => c.Id.ToString() == id)
                                 .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns every calendar whose UserId string equals userId, with no deleted filter, since
    /// calendars are removed rather than marked.
    /// </summary>
    public async Task<List<Common.Obelisk.Calendar.Calendar>> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<Common.Obelisk.Calendar.Calendar>(DbCentre.GetCollection<Common.Obelisk.Calendar.Calendar>())
                                  .Query(c => c.UserId.ToString() == userId)
                                  .ToListAsync();
        }
        catch (Exception)
        {
            return new List<Common.Obelisk.Calendar.Calendar>();
        }
    }

    /// <summary>
    /// Takes the first of the user's calendars with IsDefault set. If several are flagged, which
    /// one comes back depends on the query's order, and if none is flagged the result is null.
    /// </summary>
    public async Task<Common.Obelisk.Calendar.Calendar?> GetDefaultCalendarAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<Common.Obelisk.Calendar.Calendar>(DbCentre.GetCollection<Common.Obelisk.Calendar.Calendar>())
                                 .Query(c => c.UserId.ToString() == userId && c.IsDefault)
                                 .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Both the etag and the sync token get fresh GUID strings, and the times and tokens stay on
    /// the passed object even if the insert throws.
    /// </summary>
    public async Task<bool> CreateAsync(Common.Obelisk.Calendar.Calendar calendar, CancellationToken cancellationToken = default)
    {
        try
        {
            calendar.CreatedOnUtc = DateTime.UtcNow;
            calendar.ModifiedOnUtc = DateTime.UtcNow;
            calendar.Etag = Guid.NewGuid().ToString();
            calendar.SyncToken = Guid.NewGuid().ToString();

            await DbCentre.GetCollection<Common.Obelisk.Calendar.Calendar>()
                          .InsertOneAsync(calendar, null, cancellationToken);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The new modification time and etag are generated only inside the update and are not written
    /// back to the calendar object, so after a successful call the caller's copy still holds the
    /// old etag. The sync token and creation time are not part of the update.
    /// </summary>
    public async Task<bool> UpdateAsync(Common.Obelisk.Calendar.Calendar calendar, CancellationToken cancellationToken = default)
    {
        try
        {
            // Update only specific fields to avoid modifying _id field
            var updateFields = new Dictionary<string, object>
            {
                ["name"] = calendar.Name,
                ["description"] = calendar.Description,
                ["color"] = calendar.Color,
                ["is_default"] = calendar.IsDefault,
                ["is_public"] = calendar.IsPublic,
                ["is_read_only"] = calendar.IsReadOnly,
                ["modified_on_utc"] = DateTime.UtcNow,
                ["time_zone"] = calendar.TimeZone,
                ["language"] = calendar.Language,
                ["permissions"] = calendar.Permissions,
                ["settings"] = calendar.Settings,
                ["etag"] = Guid.NewGuid().ToString()
            };

            var result = await new MongoQuery<Common.Obelisk.Calendar.Calendar>(DbCentre.GetCollection<Common.Obelisk.Calendar.Calendar>())
                               .Query(c => c.Id == calendar.Id)
                               .UpdateOneAsync(updateFields);

            // Gives false when no calendar with this Id was matched, or when the update reports no
            // modified document.
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the calendar document itself and issues no delete for the events whose CalendarId
    /// points at it.
    /// </summary>
    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await new MongoQuery<Common.Obelisk.Calendar.Calendar>(DbCentre.GetCollection<Common.Obelisk.Calendar.Calendar>())
                               .Query(c => c.Id.ToString() == id)
                               .DeleteOneAsync();

            return result.DeletedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True for any stored calendar with this id, while false also covers query errors.
    /// </summary>
    public async Task<bool> ExistsAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<Common.Obelisk.Calendar.Calendar>(DbCentre.GetCollection<Common.Obelisk.Calendar.Calendar>())
                               .Query(c => c.Id.ToString() == id)
                               .AnyAsync();
        }
        catch (Exception)
        {
            return false;
        }
    }
}
