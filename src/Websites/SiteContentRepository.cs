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
    /// Throws for a null or empty id; any other id yields a null result, as no lookup is made.
    /// </summary>
    public async Task<SiteContent> GetSiteContentByIdAsync(DbObjectId contentId)
    {
        if (contentId.IsNullOrEmpty())
        {
            throw new InvalidOperationException("Invalid site content id");
        }

        return null;
    }
}
