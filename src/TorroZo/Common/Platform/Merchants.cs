// Platform/HealthChecks imports this namespace; none of its types are used yet.
namespace TorroZo.Common.Platform.Merchants
{
}
