/*
 * Security repository; the constructor only forwards OeCore to the DataRepository base.
 */
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Data.Repositories.Kortex;

public class SecurityRepository : DataRepository, IOEliteDataRepository
{
    public SecurityRepository(OeCore oeCore) : base(oeCore)
    {
    }
}
