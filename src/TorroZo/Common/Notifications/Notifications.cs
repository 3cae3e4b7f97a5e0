// CRM/NotificationRepository imports this namespace; none of its types are used.
namespace TorroZo.Common.Notifications
{
}
