// CRM/NotificationRepository imports this namespace; none of its types are used yet.
namespace TorroZo.Common.Notifications
{
}
