using TorroZo.Common.Websites;
using TorroZo.Restme.MongoDb;

// ReSharper disable once CheckNamespace

namespace TorroZo.Data.Repositories.Websites;

public class SiteContentRepository : DataRepository
{
    public SiteContentRepository(OeCore oeCore) : base(oeCore)
    {
    }


    /// <summary>
    /// Throws for a null or empty id; otherwise the content with that id, or null.
    /// </summary>
    public async Task<SiteContent> GetSiteContentByIdAsync(DbObjectId contentId)
    {
        if (contentId.IsNullOrEmpty())
        {
            throw new InvalidOperationException("Invalid site content id");
        }

        return await DbCentre.WebsiteContents.Where(c => c.Id == contentId).FirstOrDefaultAsync();
    }
}
