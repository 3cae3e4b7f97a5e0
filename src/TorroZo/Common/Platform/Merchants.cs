// Platform/HealthChecks imports this namespace; none of its types are used.
namespace TorroZo.Common.Platform.Merchants
{
}
