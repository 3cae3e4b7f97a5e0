// Core/Accounts/ContactRepository imports this namespace; none of its types are used yet.
namespace TorroZo.Common.Global.Utils
{
}
