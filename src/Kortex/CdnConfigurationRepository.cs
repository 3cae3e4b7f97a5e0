/*
 * Declares CdnConfigurationRepository, an empty repository built on DataRepository that also
 * implements IOEliteDataRepository.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Dns;

namespace TorroZo.Data.Repositories.Kortex;

public class CdnConfigurationRepository(OeCore oeCore) : DataRepository(oeCore), IOEliteDataRepository
{
}
