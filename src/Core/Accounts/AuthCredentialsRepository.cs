/*
 * Stores and looks up each contact's sign-in credential record in a MongoDB collection reached
 * through DbCentre. Reads use the LINQ-style queries on DbCentre.AuthCredentials, while writes go
 * to the driver's collection directly, built with filter and update builders. CreateAsync and
 * UpdateAsync both go through the SaveAsync upsert. The login methods keep the failed-attempt
 * count, the lockout fields and the login statistics of one record in step, using targeted updates
 * rather than a full replace.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Global;
using TorroZo.Common.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Core.Accounts;

/// <summary>
/// Every method works through DbCentre, which comes from the DataRepository base.
/// </summary>
public class AuthCredentialsRepository : DataRepository
{
    public AuthCredentialsRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Get auth credentials by contact ID
    /// </summary>
    public async Task<AuthCredentials> GetByContactIdAsync(DbObjectId contactId)
    {
        // Returns the first record whose ContactId matches, or null when the contact has none.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Check if a contact has auth credentials
    /// </summary>
    public async Task<bool> HasCredentialsAsync(DbObjectId contactId)
    {
        // Only checks that a record exists, without loading it.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .AnyAsync();
    }

    /// <summary>
    /// Create new auth credentials record
    /// </summary>
    public async Task<AuthCredentials> CreateAsync(AuthCredentials authCredentials)
    {
        // A fresh id makes the upsert in SaveAsync insert a new record, and any id already on the
        // object is overwritten.
        authCredentials.Id = DbObjectId.NewId();
        return await SaveAsync(authCredentials);
    }

    /// <summary>
    /// Update existing auth credentials
    /// </summary>
    public async Task<AuthCredentials> UpdateAsync(AuthCredentials authCredentials)
    {
        // Relies on the Id already on the object: a matching record is replaced whole, and an Id
        // with no match inserts a new record.
        return await SaveAsync(authCredentials);
    }

    /// <summary>
    /// Save auth credentials (upsert)
    /// </summary>
    public async Task<AuthCredentials> SaveAsync(AuthCredentials authCredentials)
    {
        // Replaces the whole stored document with the one passed, matched by Id, so every field is
        // written as the object holds it. IsUpsert inserts the document when no record has that
        // Id. The same object is returned, not a reread copy.
        var collection = DbCentre.GetCollection<AuthCredentials>();
        await collection.ReplaceOneAsync(
            filter: global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Eq(ac => ac.Id, authCredentials.Id),
            replacement: authCredentials,
            new global::MongoDB.Driver.ReplaceOptions { IsUpsert = true }
        );
        return authCredentials;
    }

    /// <summary>
    /// Get by email verification token
    /// </summary>
    public async Task<AuthCredentials> GetByEmailVerificationTokenAsync(string hashedToken)
    {
        // The caller passes the hashed token, which must equal the stored value. A record only
        // matches while its expiry still lies after the current UTC time, so an expired token
        // finds nothing even before cleanup clears it.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.EmailVerificationToken == hashedToken && ac.EmailVerificationExpiresUtc > DateTime.UtcNow)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get by password reset token
    /// </summary>
    public async Task<AuthCredentials> GetByPasswordResetTokenAsync(string hashedToken)
    {
        // Same rule as the email token: the hashed value must match and the expiry must still lie
        // in the future.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.PasswordResetToken == hashedToken && ac.PasswordResetExpiresUtc > DateTime.UtcNow)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get by refresh token
    /// </summary>
    public async Task<AuthCredentials> GetByRefreshTokenAsync(string refreshToken)
    {
        // Matched on the value exactly as given, with no expiry condition in this query.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.RefreshToken == refreshToken)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get all expired tokens (for cleanup)
    /// </summary>
    public async Task<List<AuthCredentials>> GetExpiredTokensAsync()
    {
        // One snapshot of the current time is used for both conditions. A record matches when
        // either its email-verification expiry or its password-reset expiry has passed, and
        // HasValue keeps records with no expiry out.
        var now = DateTime.UtcNow;
        return await DbCentre.AuthCredentials
            .Where(ac => 
                (ac.EmailVerificationExpiresUtc.HasValue && ac.EmailVerificationExpiresUtc < now) ||
                (ac.PasswordResetExpiresUtc.HasValue && ac.PasswordResetExpiresUtc < now))
            .ToListAsync();
    }

    /// <summary>
    /// Clean up expired tokens
    /// </summary>
    public async Task CleanupExpiredTokensAsync()
    {
        // Runs two separate bulk updates, one for each token kind, both compared against the same
        // now. Each update clears a token and its expiry together, and the Ne-null filter skips
        // records whose token is already cleared.
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var now = DateTime.UtcNow;
        
        // Clear expired email verification tokens
        await collection.UpdateManyAsync(
            filter: global::MongoDB.Driver.Builders<AuthCredentials>.Filter.And(
                global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Ne(ac => ac.EmailVerificationToken, null),
                global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Lt(ac => ac.EmailVerificationExpiresUtc, now)
            ),
            update: global::MongoDB.Driver.Builders<AuthCredentials>.Update
                .Set(ac => ac.EmailVerificationToken, null)
                .Set(ac => ac.EmailVerificationExpiresUtc, null)
        );
        
        // Clear expired password reset tokens
        await collection.UpdateManyAsync(
            filter: global::MongoDB.Driver.Builders<AuthCredentials>.Filter.And(
                global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Ne(ac => ac.PasswordResetToken, null),
                global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Lt(ac => ac.PasswordResetExpiresUtc, now)
            ),
            update: global::MongoDB.Driver.Builders<AuthCredentials>.Update
                .Set(ac => ac.PasswordResetToken, null)
                .Set(ac => ac.PasswordResetExpiresUtc, null)
        );
    }

    /// <summary>
    /// Unlock account (clear lockout)
    /// </summary>
    public async Task<bool> UnlockAccountAsync(DbObjectId authCredentialsId)
    {
        // Resets all three lockout fields in one update. ModifiedCount counts only documents that
        // actually changed, so false means either that no record has this id or that the record
        // was already unlocked with a zero count.
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var filter = global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Eq(ac => ac.Id, authCredentialsId);
        var update = global::MongoDB.Driver.Builders<AuthCredentials>.Update
            .Set(ac => ac.LockoutEndUtc, null)
            .Set(ac => ac.LockoutEnabled, false)
            .Set(ac => ac.AccessFailedCount, 0);
            
        var result = await collection.UpdateOneAsync(filter, update);
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Record failed login attempt
    /// </summary>
    public async Task<bool> RecordFailedLoginAttemptAsync(DbObjectId authCredentialsId, int currentFailedCount)
    {
        // Two updates run in order: first the increment, then a lockout update that only matches
        // once the stored count has reached 5.
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var filter = global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Eq(ac => ac.Id, authCredentialsId);
        
        // The stored count is raised by one in the database, whatever count the caller read, so
        // concurrent failures each count. With a stored count of 4 it becomes 5 and the lockout starts.
        var update = global::MongoDB.Driver.Builders<AuthCredentials>.Update
            .Inc(ac => ac.AccessFailedCount, 1);
        var result = await collection.UpdateOneAsync(filter, update);
            
        // Check if should lockout: the stored count decides
        var lockoutFilter = global::MongoDB.Driver.Builders<AuthCredentials>.Filter.And(filter,
            global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Gte(ac => ac.AccessFailedCount, 5)); // MaxFailedLoginAttempts
        // Each failure at or above the threshold sets the lockout end again to 30 minutes after
        // this call, so a sixth failure extends a running lockout.
        update = global::MongoDB.Driver.Builders<AuthCredentials>.Update
            .Set(ac => ac.LockoutEndUtc, DateTime.UtcNow.AddMinutes(30)) // LockoutDurationMinutes
            .Set(ac => ac.LockoutEnabled, true);
        await collection.UpdateOneAsync(lockoutFilter, update);
        
        // Reports whether the increment found the record. The outcome of the lockout update is not
        // part of the result.
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Record successful login
    /// </summary>
    public async Task<bool> RecordSuccessfulLoginAsync(DbObjectId authCredentialsId)
    {
        // Stamps the login and clears the failure and lockout state in one update.
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var filter = global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Eq(ac => ac.Id, authCredentialsId);
        var update = global::MongoDB.Driver.Builders<AuthCredentials>.Update
            .Set(ac => ac.LastLoginUtc, DateTime.UtcNow)
            .Inc(ac => ac.LoginCount, 1)
            .Set(ac => ac.AccessFailedCount, 0)
            .Set(ac => ac.LockoutEndUtc, null)
            .Set(ac => ac.LockoutEnabled, false);
            
        // LastLoginUtc and LoginCount change on every call, so the result is true whenever a
        // record with this id exists.
        var result = await collection.UpdateOneAsync(filter, update);
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Delete auth credentials by contact ID
    /// </summary>
    public async Task<bool> DeleteByContactIdAsync(DbObjectId contactId)
    {
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var filter = global::MongoDB.Driver.Builders<AuthCredentials>.Filter.Eq(ac => ac.ContactId, contactId);
        
        // DeleteOne removes at most one record, even if several share the contact id. True means
        // one was removed.
        var result = await collection.DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }
}
