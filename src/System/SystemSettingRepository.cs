/*
 * Reads and writes system settings through the injected DbCentre's SystemSettings collection.
 * Every list query orders by Key, so callers get a stable order. Saving hands back the object
 * passed in, and deleting reports whether any document matched the id.
 */
using MongoDB.Driver;
using TorroZo.Common.System;

namespace TorroZo.Data.Repositories.System;

public class SystemSettingRepository
{
    private DbCentre dbCentre;

    public SystemSettingRepository(DbCentre dbCentre)
    {
        this.dbCentre = dbCentre;
    }

    public async Task<List<SystemSetting>> GetAllSettingsAsync()
    {
        return await dbCentre.SystemSettings.OrderBy(s => s.Key).FetchAsync();
    }

    public async Task<SystemSetting> GetSettingByKeyAsync(string key)
    {
        return await dbCentre.SystemSettings.Where(s => s.Key == key).FetchAsync();
    }

    public async Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category)
    {
        return await dbCentre.SystemSettings.Where(s => s.Category == category).OrderBy(s => s.Key).FetchAsync();
    }

    public async Task<List<SystemSetting>> SearchSettingsAsync(string searchTerm)
    {
        return await dbCentre.SystemSettings
            .Where(s => s.Key.Contains(searchTerm))
            .OrderBy(s => s.Key)
            .FetchAsync();
    }

    public async Task<SystemSetting> SaveAsync(SystemSetting setting)
    {
        await dbCentre.SystemSettings.ReplaceAsync(setting, true);
        // The caller's own instance is returned; nothing is re-read from the database after the
        // write.
        return setting;
    }

    public async Task<bool> DeleteAsync(DbObjectId id)
    {
        var result = await dbCentre.SystemSettings.Where(s => s.Id == id).DeleteAsync();
        // False means no setting had that id; a missing id does not throw.
        return result.DeletedCount > 0;
    }
}
