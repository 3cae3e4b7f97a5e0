/*
 * Stores and queries permission audit records in a MongoDB collection. CreateAsync stamps a fresh
 * id and the UTC creation time before inserting, and every list query sorts on that time. Each
 * list query filters first, then sorts newest first, then applies skip and limit, so paging walks
 * backward through time. Most reads use the LINQ queryable DbCentre.PermissionAuditLogs. The
 * permission-id search and the delete instead build driver filter definitions against the
 * collection from GetCollection.
 */
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Security;

namespace TorroZo.Data.Repositories.Security;

public class PermissionAuditLogRepository : DataRepository
{
    public PermissionAuditLogRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<PermissionAuditLog> CreateAsync(PermissionAuditLog auditLog)
    {
        // Any Id or CreatedOnUtc the caller already set is overwritten, and the same object is
        // returned with these values filled in.
        auditLog.Id = DbObjectId.NewId();
        auditLog.CreatedOnUtc = DateTime.UtcNow;
        
        var collection = DbCentre.GetCollection<PermissionAuditLog>();
        await collection.InsertOneAsync(auditLog);
        
        return auditLog;
    }

    public async Task<List<PermissionAuditLog>> GetByContactIdAsync(DbObjectId contactId, int limit = 50, int skip = 0)
    {
        // Skip is applied after the descending sort, so skip=50 with limit=50 returns the 51st to
        // 100th newest entries for the contact.
        return await DbCentre.PermissionAuditLogs
            .Where(log => log.ContactId == contactId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<List<PermissionAuditLog>> GetByPerformedByAsync(DbObjectId performedBy, int limit = 50, int skip = 0)
    {
        return await DbCentre.PermissionAuditLogs
            .Where(log => log.PerformedBy == performedBy)
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<List<PermissionAuditLog>> GetByMerchantIdAsync(DbObjectId merchantId, int limit = 100, int skip = 0)
    {
        return await DbCentre.PermissionAuditLogs
            .Where(log => log.MerchantId == merchantId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Both date bounds are optional and inclusive, and a null bound leaves that side of the range
    /// open.
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetByActionAsync(
        PermissionAuditAction action,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100,
        int skip = 0)
    {
        var query = DbCentre.PermissionAuditLogs
            .Where(log => log.Action == action);

        if (fromDate.HasValue)
        {
            query = query.Where(log => log.CreatedOnUtc >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            query = query.Where(log => log.CreatedOnUtc <= toDate.Value);
        }

        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<List<PermissionAuditLog>> GetByDateRangeAsync(
        DateTime fromDate,
        DateTime toDate,
        DbObjectId? contactId = null,
        DbObjectId? merchantId = null,
        int limit = 100,
        int skip = 0)
    {
        // The range is inclusive at both ends. When the optional contact and merchant filters are
        // given, they narrow it further, and all conditions must hold.
        var query = DbCentre.PermissionAuditLogs
            .Where(log => log.CreatedOnUtc >= fromDate && log.CreatedOnUtc <= toDate);

        if (contactId.HasValue)
        {
            query = query.Where(log => log.ContactId == contactId.Value);
        }

        if (merchantId.HasValue)
        {
            query = query.Where(log => log.MerchantId == merchantId.Value);
        }

        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<List<PermissionAuditLog>> GetByPermissionIdAsync(
        DbObjectId permissionId,
        int limit = 50,
        int skip = 0)
    {
        // AnyEq matches when the id appears anywhere in the array field. A log matches if the id
        // is in either list, and it is returned only once even if the id is in both.
        var collection = DbCentre.GetCollection<PermissionAuditLog>();
        
        // Search in both granted and revoked lists
        var filter = Builders<PermissionAuditLog>.Filter.Or(
            Builders<PermissionAuditLog>.Filter.AnyEq(log => log.GrantedPermissionIds, permissionId),
            Builders<PermissionAuditLog>.Filter.AnyEq(log => log.RevokedPermissionIds, permissionId)
        );

        return await collection
            .Find(filter)
            .SortByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Uses the same filter as GetByContactIdAsync but without skip or limit, so it gives the total
    /// number of entries those pages cover.
    /// </summary>
    public async Task<long> CountByContactIdAsync(DbObjectId contactId)
    {
        return await DbCentre.PermissionAuditLogs
            .Where(log => log.ContactId == contactId)
            .CountAsync();
    }

    public async Task<long> DeleteOlderThanAsync(DateTime cutoffDate)
    {
        var collection = DbCentre.GetCollection<PermissionAuditLog>();
        // Lt is strict, so a record created exactly at cutoffDate is kept. The method returns the
        // number of records the server reports as deleted.
        var filter = Builders<PermissionAuditLog>.Filter.Lt(log => log.CreatedOnUtc, cutoffDate);
        
        var result = await collection.DeleteManyAsync(filter);
        return result.DeletedCount;
    }
}
