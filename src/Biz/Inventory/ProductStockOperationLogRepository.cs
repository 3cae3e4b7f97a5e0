/*
 * Stores and reads stock operation log entries in the ProductStockOperationLogs collection.
 * Creation stamps a new id and the current UTC time before inserting. Every list query sorts
 * newest first by that time, so skip and limit page from latest to oldest. The operation-type list
 * and count apply the same optional date bounds, so a count matches the total that paging over
 * those filters would reach.
 */
using MongoDB.Driver;
using TorroZo.Common.Biz.Inventory;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Inventory;

public class ProductStockOperationLogRepository(OeCore oeCore) : DataRepository(oeCore)
{
    public async Task<ProductStockOperationLog> CreateAsync(ProductStockOperationLog log)
    {
        // Any id or timestamp the caller set is overwritten, and the same instance comes back with
        // them filled in.
        log.Id = DbObjectId.NewId();
        log.CreatedOnUtc = DateTime.UtcNow;
        await DbCentre.ProductStockOperationLogs.InsertAsync(log);
        return log;
    }
    
    public async Task<List<ProductStockOperationLog>> GetByProductStockIdAsync(DbObjectId productStockId, int skip = 0, int limit = 50)
    {
        // With skip 50 and limit 50 this returns the 51st to 100th newest entries, and the
        // null-coalescing makes a null result an empty list.
        return await DbCentre.ProductStockOperationLogs
            .Where(log => log.ProductStockId == productStockId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync() ?? [];
    }
    
    public async Task<List<ProductStockOperationLog>> GetBySalesOrderIdAsync(DbObjectId salesOrderId)
    {
        // This query has no paging, so every entry for the sales order is loaded at once.
        return await DbCentre.ProductStockOperationLogs
            .Where(log => log.SalesOrderId == salesOrderId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .ToListAsync() ?? [];
    }
    
    public async Task<List<ProductStockOperationLog>> GetByOperationTypeAsync(
        StockOperationType operationType, 
        DateTime? fromDate = null, 
        DateTime? toDate = null, 
        int skip = 0, 
        int limit = 100)
    {
        var query = DbCentre.ProductStockOperationLogs
            .Where(log => log.OperationType == operationType);
            
        // Both date bounds are inclusive, and with neither given only the operation type filters.
        if (fromDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= fromDate.Value);
            
        if (toDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= toDate.Value);
            
        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync() ?? [];
    }
    
    public async Task<long> CountByOperationTypeAsync(
        StockOperationType operationType, 
        DateTime? fromDate = null, 
        DateTime? toDate = null)
    {
        var query = DbCentre.ProductStockOperationLogs
            .Where(log => log.OperationType == operationType);
            
        if (fromDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= fromDate.Value);
            
        if (toDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= toDate.Value);
            
        // Skip and limit are not applied, so this counts every match.
        return await query.CountAsync();
    }
}
