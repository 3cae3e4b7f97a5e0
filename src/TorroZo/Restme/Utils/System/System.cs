// Communications/EmailMessageRepository imports this namespace; none of its types are used yet.
namespace TorroZo.Restme.Utils.System
{
}
