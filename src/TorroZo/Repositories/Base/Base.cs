// Communications/EmailMessageRepository imports this namespace; none of its types are used.
namespace TorroZo.Repositories.Base
{
}
