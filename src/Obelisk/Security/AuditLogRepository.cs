/*
 * Reads and writes security audit log entries through the SecurityAuditLogs set on DbCentre. Every
 * query filters on one or two fields, sorts newest first by Timestamp and caps the result at a
 * limit, so callers get the most recent matches. Only the date-range query also pages. SaveAsync
 * writes the entry back whole and returns the same instance it was given.
 */
using TorroZo.Common.Obelisk.Security;

namespace TorroZo.Data.Repositories.Obelisk.Security;

public class AuditLogRepository
{
    private DbCentre _db;

    public AuditLogRepository(DbCentre dbCentre)
    {
        _db = dbCentre;
    }


    public async Task<List<SecurityAuditLog>> GetAuditLogsByUserIdAsync(DbObjectId userId, int limit = 100)
    {
        return await _db.SecurityAuditLogs.Where(l => l.UserId == userId)
                        .OrderByDescending(l => l.Timestamp)
                        .Limit(limit)
                        .FetchAsync<SecurityAuditLog>();
    }

    public async Task<List<SecurityAuditLog>> GetAuditLogsByResourceAsync(string resource, string resourceId,
                                                                          int limit = 50)
    {
        // The resource argument is compared with EventType and resourceId with RequestId, and both
        // must match.
        return await _db.SecurityAuditLogs.Where(l => l.EventType == resource && l.RequestId == resourceId)
                        .OrderByDescending(l => l.Timestamp)
                        .Limit(limit)
                        .FetchAsync<SecurityAuditLog>();
    }

    public async Task<List<SecurityAuditLog>> GetAuditLogsByDateRangeAsync(DateTime startDate, DateTime endDate,
                                                                           int page = 1,
                                                                           int limit = 50)
    {
        // Both date bounds are inclusive and page counts from 1. For example, page 3 with limit 50
        // skips 100 entries and returns entries 101 to 150 of the newest-first order.
        return await _db.SecurityAuditLogs.Where(l => l.Timestamp >= startDate && l.Timestamp <= endDate)
                        .OrderByDescending(l => l.Timestamp)
                        .Skip((page - 1) * limit)
                        .Limit(limit)
                        .FetchAsync<SecurityAuditLog>();
    }

    public async Task<List<SecurityAuditLog>> GetSecurityEventsBySeverityAsync(string severity, int limit = 100)
    {
        return await _db.SecurityAuditLogs.Where(l => l.Severity == severity)
                        .OrderByDescending(l => l.Timestamp)
                        .Limit(limit)
                        .FetchAsync<SecurityAuditLog>();
    }

    public async Task<SecurityAuditLog?> GetAuditLogByIdAsync(DbObjectId id)
    {
        return await _db.SecurityAuditLogs.Where(l => l.Id == id)
                           .FetchAsync<SecurityAuditLog>();
    }


    public async Task<SecurityAuditLog> SaveAsync(SecurityAuditLog auditLog)
    {
        await _db.SecurityAuditLogs.ReplaceAsync(auditLog, true);
        // The passed object is returned as is, and nothing is read back from the store.
        return auditLog;
    }
}
