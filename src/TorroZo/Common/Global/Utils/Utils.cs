// Core/Accounts/ContactRepository imports this namespace; none of its types are used.
namespace TorroZo.Common.Global.Utils
{
}
