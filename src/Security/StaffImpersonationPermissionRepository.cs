/*
 * Stores and queries records that let a staff contact act as a target merchant, kept in a MongoDB
 * collection reached through the injected DbCentre. The read methods filter by staff, by merchant
 * or by both, and treat a record as usable only when it is flagged active and the current UTC time
 * lies inside its optional validity window. Every write goes through the private SaveAsync, which
 * replaces the whole document by Id and inserts it when no document has that Id.
 * GrantPermissionAsync reuses a currently valid record for the pair or creates one,
 * RevokePermissionAsync clears the active flag instead of deleting, and UpdatePermissionAsync
 * changes only the fields a caller passes.
 */
using MongoDB.Driver;
using TorroZo.Common.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Security
{
    /// <summary>
    /// Repository for staff impersonation permissions
    /// </summary>
    public class StaffImpersonationPermissionRepository
    {
        /// <summary>
        /// Shared by every method; it serves both the query-style StaffImpersonationPermissions
        /// source and the raw driver collection from GetCollection.
        /// </summary>
        private readonly DbCentre dbContext;

        public StaffImpersonationPermissionRepository(DbCentre dbCentre)
        {
            this.dbContext = dbCentre;
        }

        /// <summary>
        /// Gets active impersonation permissions for a staff member
        /// </summary>
        public async Task<List<StaffImpersonationPermission>> GetActivePermissionsForStaffAsync(DbObjectId staffContactId)
        {
            // Read once so both bounds are tested against the same instant. The window includes
            // its start and excludes its end: with ValidUntilUtc at 12:00, a call at exactly 12:00
            // no longer matches. A null bound leaves that side open.
            var now = DateTime.UtcNow;
            
            // Query using IMongoQuery interface
            return await dbContext.StaffImpersonationPermissions
                .Where(p => p.StaffContactId == staffContactId
                    && p.IsActive
                    && (p.ValidFromUtc == null || p.ValidFromUtc <= now)
                    && (p.ValidUntilUtc == null || p.ValidUntilUtc > now))
                .ToListAsync();
        }

        /// <summary>
        /// Gets active impersonation permissions for a target merchant
        /// </summary>
        public async Task<List<StaffImpersonationPermission>> GetActivePermissionsForMerchantAsync(DbObjectId targetMerchantId)
        {
            // Same active-and-in-window test as the staff query, keyed on the merchant instead, so
            // it can return records for many staff members.
            var now = DateTime.UtcNow;
            
            // Query using IMongoQuery interface
            return await dbContext.StaffImpersonationPermissions
                .Where(p => p.TargetMerchantId == targetMerchantId
                    && p.IsActive
                    && (p.ValidFromUtc == null || p.ValidFromUtc <= now)
                    && (p.ValidUntilUtc == null || p.ValidUntilUtc > now))
                .ToListAsync();
        }

        /// <summary>
        /// Gets specific permission for staff to access merchant
        /// </summary>
        public async Task<StaffImpersonationPermission?> GetPermissionAsync(DbObjectId staffContactId, DbObjectId targetMerchantId)
        {
            // Both ids must match as well as the window. If several records qualify, only the
            // first one the query yields is returned.
            var now = DateTime.UtcNow;
            
            // Query using IMongoQuery interface
            return await dbContext.StaffImpersonationPermissions
                .Where(p => p.StaffContactId == staffContactId
                    && p.TargetMerchantId == targetMerchantId
                    && p.IsActive
                    && (p.ValidFromUtc == null || p.ValidFromUtc <= now)
                    && (p.ValidUntilUtc == null || p.ValidUntilUtc > now))
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Create impersonation permission
        /// </summary>
        public async Task<StaffImpersonationPermission> CreateAsync(StaffImpersonationPermission permission)
        {
            // A fresh id is always assigned here, so any Id the caller set is overwritten and the
            // upsert in SaveAsync always inserts a new document.
            permission.Id = DbObjectId.NewId();
            return await SaveAsync(permission);
        }

        /// <summary>
        /// Update impersonation permission
        /// </summary>
        public async Task<StaffImpersonationPermission> UpdateAsync(StaffImpersonationPermission permission)
        {
            // Keeps the caller's Id, so the upsert replaces the stored document with that Id. If
            // none exists, it inserts one.
            return await SaveAsync(permission);
        }

        /// <summary>
        /// Save (create or update) impersonation permission
        /// </summary>
        private async Task<StaffImpersonationPermission> SaveAsync(StaffImpersonationPermission permission)
        {
            // Matching on Id alone means the whole stored document is swapped for this object;
            // fields not set on it are written with their current in-memory values.
            var filter = global::MongoDB.Driver.Builders<StaffImpersonationPermission>.Filter.Eq(p => p.Id, permission.Id);
            await dbContext.GetCollection<StaffImpersonationPermission>()
                .ReplaceOneAsync(
                    filter,
                    permission,
                    new global::MongoDB.Driver.ReplaceOptions { IsUpsert = true });
            
            // The same instance is returned. Nothing read back from the database is merged into
            // it.
            return permission;
        }

        /// <summary>
        /// Grant impersonation permission
        /// </summary>
        public async Task<StaffImpersonationPermission> GrantPermissionAsync(
            DbObjectId staffContactId,
            DbObjectId targetMerchantId,
            StaffImpersonationAccessLevel accessLevel,
            DbObjectId? grantedByContactId = null,
            string? reason = null,
            DateTime? validFromUtc = null,
            DateTime? validUntilUtc = null,
            DbObjectId? allowedTargetContactId = null)
        {
            // Check if permission already exists
            var existing = await GetPermissionAsync(staffContactId, targetMerchantId);
            
            // The lookup only sees records whose window covers the current time, so an active
            // record scheduled to start later is not found. In that case the code below creates a
            // further record for the same pair.
            if (existing != null)
            {
                // Update existing permission
                existing.AccessLevel = accessLevel;
                // Every grant field is overwritten, including with null, so a grant without a
                // reason or window clears the previous ones.
                existing.GrantedByContactId = grantedByContactId;
                existing.GrantedOnUtc = DateTime.UtcNow;
                existing.Reason = reason;
                existing.ValidFromUtc = validFromUtc;
                existing.ValidUntilUtc = validUntilUtc;
                existing.AllowedTargetContactId = allowedTargetContactId;
                // Set explicitly so the record stays usable after being saved. The lookup above
                // already required it to be active.
                existing.IsActive = true;
                existing.ModifiedOnUtc = DateTime.UtcNow;
                
                // UpdateAsync keeps the existing Id, so this replaces the stored record in place
                // rather than adding one.
                await UpdateAsync(existing);
                return existing;
            }
            
            // Create new permission
            var permission = new StaffImpersonationPermission
            {
                Id = new DbObjectId(),
                StaffContactId = staffContactId,
                TargetMerchantId = targetMerchantId,
                AccessLevel = accessLevel,
                GrantedByContactId = grantedByContactId,
                GrantedOnUtc = DateTime.UtcNow,
                Reason = reason,
                ValidFromUtc = validFromUtc,
                ValidUntilUtc = validUntilUtc,
                AllowedTargetContactId = allowedTargetContactId,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow,
                ModifiedOnUtc = DateTime.UtcNow
            };
            
            // The Id assigned in the initializer above is replaced by CreateAsync with a newly
            // generated one before saving.
            await CreateAsync(permission);
            return permission;
        }

        /// <summary>
        /// Revoke impersonation permission
        /// </summary>
        public async Task<bool> RevokePermissionAsync(DbObjectId staffContactId, DbObjectId targetMerchantId)
        {
            // Revocation finds every active record of the pair, whatever its window, so a
            // permission that has not started yet cannot allow impersonation once it opens.
            var permissions = await dbContext.StaffImpersonationPermissions
                .Where(p => p.StaffContactId == staffContactId
                    && p.TargetMerchantId == targetMerchantId
                    && p.IsActive)
                .ToListAsync();
            // False tells the caller there was nothing active for this pair to revoke. Inactive
            // records are left untouched.
            if (permissions.Count == 0)
            {
                return false;
            }
            
            // Deactivate instead of delete (soft delete)
            foreach (var permission in permissions)
            {
                // Records stay stored with the flag off; every active-permission query above then
                // skips them, while GetAllWithFilteringAsync can still list them.
                permission.IsActive = false;
                permission.ModifiedOnUtc = DateTime.UtcNow;
                // Each record is saved with its own replace call, one after another.
                await UpdateAsync(permission);
            }
            
            // True once every matched record has been saved as inactive.
            return true;
        }

        /// <summary>
        /// Get all staff members who can impersonate a merchant
        /// </summary>
        public async Task<List<StaffImpersonationPermission>> GetStaffWhoCanImpersonateAsync(DbObjectId targetMerchantId)
        {
            // Delegates directly, so the result has the same active-and-in-window rules as the
            // merchant query.
            return await GetActivePermissionsForMerchantAsync(targetMerchantId);
        }

        /// <summary>
        /// Get permission by ID
        /// </summary>
        public async Task<StaffImpersonationPermission?> GetByIdAsync(DbObjectId permissionId)
        {
            // Unlike the other lookups, this one ignores the active flag and the window, so
            // revoked or expired records are returned too.
            var filter = global::MongoDB.Driver.Builders<StaffImpersonationPermission>.Filter.Eq(p => p.Id, permissionId);
            return await dbContext.GetCollection<StaffImpersonationPermission>()
                .Find(filter)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Get all permissions with filtering
        /// </summary>
        public async Task<List<StaffImpersonationPermission>> GetAllWithFilteringAsync(
            DbObjectId? staffContactId = null,
            DbObjectId? targetMerchantId = null,
            StaffImpersonationAccessLevel? accessLevel = null,
            bool? isActive = null)
        {
            // Collects one equality test per supplied argument; arguments left null add no
            // condition.
            var filters = new List<global::MongoDB.Driver.FilterDefinition<StaffImpersonationPermission>>();
            var builder = global::MongoDB.Driver.Builders<StaffImpersonationPermission>.Filter;
            
            if (staffContactId.HasValue)
            {
                filters.Add(builder.Eq(p => p.StaffContactId, staffContactId.Value));
            }
            
            if (targetMerchantId.HasValue)
            {
                filters.Add(builder.Eq(p => p.TargetMerchantId, targetMerchantId.Value));
            }
            
            if (accessLevel.HasValue)
            {
                filters.Add(builder.Eq(p => p.AccessLevel, accessLevel.Value));
            }
            
            if (isActive.HasValue)
            {
                filters.Add(builder.Eq(p => p.IsActive, isActive.Value));
            }
            
            // Supplied conditions are combined with AND. With no arguments, the empty filter
            // matches every document, so the whole collection is returned.
            var filter = filters.Count > 0 
                ? builder.And(filters) 
                : builder.Empty;
            
            // Newest records come first by CreatedOnUtc. Example: staffContactId set and isActive
            // false lists that staff member's revoked or deactivated records, latest first.
            return await dbContext.GetCollection<StaffImpersonationPermission>()
                .Find(filter)
                .SortByDescending(p => p.CreatedOnUtc)
                .ToListAsync();
        }

        /// <summary>
        /// Update permission
        /// </summary>
        public async Task<StaffImpersonationPermission?> UpdatePermissionAsync(
            DbObjectId permissionId,
            StaffImpersonationAccessLevel? accessLevel = null,
            string? reason = null,
            DateTime? validFromUtc = null,
            DateTime? validUntilUtc = null,
            DbObjectId? allowedTargetContactId = null,
            bool? isActive = null)
        {
            // Looked up without the active or window checks, so a revoked or expired record can be
            // edited or reactivated here.
            var existing = await GetByIdAsync(permissionId);
            if (existing == null)
            {
                // Null signals that no record has this id; nothing is written.
                return null;
            }

            // Update fields if provided
            if (accessLevel.HasValue)
            {
                existing.AccessLevel = accessLevel.Value;
            }
            // A null argument means leave unchanged, so this method cannot clear a reason, a
            // window bound or the allowed target contact back to null.
            if (reason != null)
            {
                existing.Reason = reason;
            }
            // Only the supplied bounds are applied; the other bound keeps its stored value, and
            // the two are not checked against each other.
            if (validFromUtc.HasValue)
            {
                existing.ValidFromUtc = validFromUtc.Value;
            }
            if (validUntilUtc.HasValue)
            {
                existing.ValidUntilUtc = validUntilUtc.Value;
            }
            if (allowedTargetContactId.HasValue)
            {
                existing.AllowedTargetContactId = allowedTargetContactId.Value;
            }
            if (isActive.HasValue)
            {
                existing.IsActive = isActive.Value;
            }

            // Stamped even when no optional argument was given, so a call with only the id still
            // rewrites the document with a new modification time.
            existing.ModifiedOnUtc = DateTime.UtcNow;

            await UpdateAsync(existing);
            return existing;
        }
    }
}
