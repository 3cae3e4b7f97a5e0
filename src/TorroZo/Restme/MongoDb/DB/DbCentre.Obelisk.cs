/*
 * Exposes security audit log entries as a query over their collection.
 */
using TorroZo.Common.Obelisk.Security;

namespace TorroZo.Restme.MongoDb.DB;

public partial class DbCentre
{
    public IMongoQuery<SecurityAuditLog> SecurityAuditLogs => Query<SecurityAuditLog>();
}
