/*
 * Fetches one website theme by id, and rejects a null or empty id with ArgumentException.
 */
using TorroZo.Common.Websites;
using TorroZo.Restme.MongoDb;

// ReSharper disable once CheckNamespace

namespace TorroZo.Data.Repositories.Websites;

public class WebsiteThemeRepository : DataRepository
{
    public WebsiteThemeRepository(OeCore oeCore) : base(oeCore)
    {
    }


    public async Task<WebsiteTheme> GetThemeAsync(DbObjectId themeId)
    {
        if (themeId.IsNullOrEmpty())
        {
            throw new ArgumentException("invalid theme id", nameof(themeId));
        }
        // Disabled themes are filtered out, so a theme that exists but is not enabled is not
        // returned.
        return await DbCentre.SiteThemes
            .Where(st=>st.Id== themeId && st.Status == EntityStatus.Enabled)
            .FetchAsync();
    }
}
