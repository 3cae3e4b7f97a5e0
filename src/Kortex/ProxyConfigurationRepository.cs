/*
 * Proxy configuration repository; its constructor only forwards OeCore to the DataRepository base.
 */
using TorroZo.Common.Kortex.Proxy;

namespace TorroZo.Data.Repositories.Kortex;

public class ProxyConfigurationRepository : DataRepository, IOEliteDataRepository
{
    public ProxyConfigurationRepository(OeCore oeCore) : base(oeCore)
    {
    }
}
