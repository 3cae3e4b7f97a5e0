/*
 * Notification repository typed as both DataRepository and IOEliteDataRepository; its constructor
 * only forwards OeCore to the base.
 */
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using TorroZo.Common.Notifications;
namespace TorroZo.Data.Repositories.CRM;

public class NotificationRepository : DataRepository, IOEliteDataRepository
{
    #region Constructors

    public NotificationRepository(OeCore oeCore) : base(oeCore)
    {
    }

    #endregion



}
