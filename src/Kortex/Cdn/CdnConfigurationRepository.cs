/*
 * CDN configuration repository that adds no members; its constructor only passes OeCore to the
 * DataRepository base.
 */
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Kortex.Cdn;

public class CdnConfigurationRepository : DataRepository, IOEliteDataRepository
{
    public CdnConfigurationRepository(OeCore oeCore) : base(oeCore)
    {
    }
}
