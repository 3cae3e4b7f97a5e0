/*
 * Declares a repository with no members beyond a constructor that passes oeCore to DataRepository.
 */
using MongoDB.Driver;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Interface;

namespace TorroZo.Data.Repositories.Kortex;

public class LoadBalancingConfigurationRepository : DataRepository, IOEliteDataRepository
{
    public LoadBalancingConfigurationRepository(OeCore oeCore) : base(oeCore)
    {
    }
}
