/*
 * Stores and updates three kinds of authentication records in MongoDB: API keys, JWT token records
 * and user sessions. Each method fetches its typed collection from DbCentre on every call and
 * filters on a single field or a small AND of fields. Save methods insert when Id is empty,
 * assigning a fresh id, and otherwise replace the whole stored document with the same Id. The
 * delete, revoke, terminate and cleanup methods never remove documents; they only rewrite status
 * and timestamp fields. PerformCleanupAsync chains the token and session expiry sweeps with an
 * API-key sweep.
 */
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Data.Repositories.Kortex.Security;

/// <summary>
/// The constructor passes OeCore to DataRepository, and no collection handle is cached here, so
/// each call works on the collection DbCentre returns at that moment.
/// </summary>
public class AuthenticationRepository(OeCore oeCore) : DataRepository(oeCore), IOEliteDataRepository
{
    #region API Key Operations

    /// <summary>
    /// KeyId is the string key identifier, separate from the database Id. If several documents
    /// shared a KeyId, only the first the server returns comes back; with no match the result is
    /// the default value.
    /// </summary>
    public async Task<ApiKey> GetApiKeyByKeyIdAsync(string keyId)
    {
        var collection = DbCentre.GetCollection<ApiKey>();

        var filter = Builders<ApiKey>.Filter.Eq(k => k.KeyId, keyId);

        return await collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<ApiKey> GetApiKeyByIdAsync(DbObjectId id)
    {
        var collection = DbCentre.GetCollection<ApiKey>();

        var filter = Builders<ApiKey>.Filter.Eq(k => k.Id, id);

        return await collection.Find(filter).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns keys of every status, revoked and expired included, and an empty list when the user
    /// has none.
    /// </summary>
    public async Task<List<ApiKey>> GetApiKeysByUserIdAsync(DbObjectId userId)
    {
        var collection = DbCentre.GetCollection<ApiKey>();

        var filter = Builders<ApiKey>.Filter.Eq(k => k.UserId, userId);

        return await collection.Find(filter).ToListAsync();
    }

    public async Task<List<ApiKey>> GetApiKeysByAccountIdAsync(DbObjectId accountId)
    {
        var collection = DbCentre.GetCollection<ApiKey>();

        var filter = Builders<ApiKey>.Filter.Eq(k => k.AccountId, accountId);

        return await collection.Find(filter).ToListAsync();
    }

    public async Task<ApiKey> SaveApiKeyAsync(ApiKey apiKey)
    {
        var collection = DbCentre.GetCollection<ApiKey>();

        // On insert, CreatedAt and UpdatedAt come from two separate UtcNow reads, so they can
        // differ by a few ticks. On update, only UpdatedAt is refreshed and every other field is
        // written exactly as the caller holds it. ReplaceOneAsync does not upsert, so an Id with
        // no stored document writes nothing, yet the object is still returned.
        if (apiKey.Id.IsEmpty)
        {
            // Insert new API key
            apiKey.Id = DbObjectId.NewId();
            apiKey.CreatedAt = DateTime.UtcNow;
            apiKey.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(apiKey);
        }
        else
        {
            // Update existing API key
            apiKey.UpdatedAt = DateTime.UtcNow;
            var filter = Builders<ApiKey>.Filter.Eq(k => k.Id, apiKey.Id);
            await collection.ReplaceOneAsync(filter, apiKey);
        }

        return apiKey;
    }

    /// <summary>
    /// Marks the key Revoked and stamps UpdatedAt instead of removing the document. An unknown id
    /// matches nothing and completes without error.
    /// </summary>
    public async Task DeleteApiKeyAsync(DbObjectId apiKeyId)
    {
        var collection = DbCentre.GetCollection<ApiKey>();

        var filter = Builders<ApiKey>.Filter.Eq(k => k.Id, apiKeyId);
        var update = Builders<ApiKey>.Update
            .Set(k => k.Status, ApiKeyStatus.Revoked)
            .Set(k => k.UpdatedAt, DateTime.UtcNow);

        await collection.UpdateOneAsync(filter, update);
    }

    /// <summary>
    /// A single update combines $set and $inc, so concurrent calls each add one to RequestCount
    /// without a read-modify-write race.
    /// </summary>
    public async Task UpdateApiKeyLastUsedAsync(string keyId)
    {
        var collection = DbCentre.GetCollection<ApiKey>();

        var filter = Builders<ApiKey>.Filter.Eq(k => k.KeyId, keyId);
        var update = Builders<ApiKey>.Update
            .Set(k => k.LastUsedAt, DateTime.UtcNow)
            .Inc(k => k.RequestCount, 1);

        await collection.UpdateOneAsync(filter, update);
    }

    #endregion

    #region JWT Token Operations

    public async Task<JwtToken> GetJwtTokenByTokenIdAsync(string tokenId)
    {
        var collection = DbCentre.GetCollection<JwtToken>();

        var filter = Builders<JwtToken>.Filter.Eq(t => t.TokenId, tokenId);

        return await collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<List<JwtToken>> GetJwtTokensByUserIdAsync(DbObjectId userId)
    {
        var collection = DbCentre.GetCollection<JwtToken>();

        var filter = Builders<JwtToken>.Filter.Eq(t => t.UserId, userId);

        return await collection.Find(filter).ToListAsync();
    }

    /// <summary>
    /// Unlike SaveApiKeyAsync, this sets no timestamps, so the caller must fill in creation and
    /// expiry fields before saving.
    /// </summary>
    public async Task<JwtToken> SaveJwtTokenAsync(JwtToken token)
    {
        var collection = DbCentre.GetCollection<JwtToken>();

        if (token.Id.IsEmpty)
        {
            token.Id = DbObjectId.NewId();
            await collection.InsertOneAsync(token);
        }
        else
        {
            var filter = Builders<JwtToken>.Filter.Eq(t => t.Id, token.Id);
            await collection.ReplaceOneAsync(filter, token);
        }

        return token;
    }

    /// <summary>
    /// Changes only Status and, unlike DeleteApiKeyAsync, records no update time.
    /// </summary>
    public async Task RevokeJwtTokenAsync(string tokenId)
    {
        var collection = DbCentre.GetCollection<JwtToken>();

        var filter = Builders<JwtToken>.Filter.Eq(t => t.TokenId, tokenId);
        var update = Builders<JwtToken>.Update
            .Set(t => t.Status, JwtTokenStatus.Revoked);

        await collection.UpdateOneAsync(filter, update);
    }

    public async Task UpdateJwtTokenLastUsedAsync(string tokenId)
    {
        var collection = DbCentre.GetCollection<JwtToken>();

        var filter = Builders<JwtToken>.Filter.Eq(t => t.TokenId, tokenId);
        var update = Builders<JwtToken>.Update
            .Set(t => t.LastUsedAt, DateTime.UtcNow);

        await collection.UpdateOneAsync(filter, update);
    }

    /// <summary>
    /// The Ne test skips tokens that are already Expired, so a rerun rewrites nothing. A Revoked
    /// token whose ExpiresAt has passed does match, and its status is overwritten to Expired.
    /// </summary>
    public async Task CleanupExpiredJwtTokensAsync()
    {
        var collection = DbCentre.GetCollection<JwtToken>();

        var filter = Builders<JwtToken>.Filter.And(
            Builders<JwtToken>.Filter.Lt(t => t.ExpiresAt, DateTime.UtcNow),
            Builders<JwtToken>.Filter.Ne(t => t.Status, JwtTokenStatus.Expired)
        );

        var update = Builders<JwtToken>.Update
            .Set(t => t.Status, JwtTokenStatus.Expired);

        await collection.UpdateManyAsync(filter, update);
    }

    #endregion

    #region User Session Operations

    public async Task<UserSession> GetSessionBySessionIdAsync(string sessionId)
    {
        var collection = DbCentre.GetCollection<UserSession>();

        var filter = Builders<UserSession>.Filter.Eq(s => s.SessionId, sessionId);

        return await collection.Find(filter).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Sessions that are Terminated or Expired are excluded even when they belong to the user.
    /// </summary>
    public async Task<List<UserSession>> GetActiveSessionsByUserIdAsync(DbObjectId userId)
    {
        var collection = DbCentre.GetCollection<UserSession>();

        var filter = Builders<UserSession>.Filter.And(
            Builders<UserSession>.Filter.Eq(s => s.UserId, userId),
            Builders<UserSession>.Filter.Eq(s => s.Status, SessionStatus.Active)
        );

        return await collection.Find(filter).ToListAsync();
    }

    public async Task<UserSession> SaveSessionAsync(UserSession session)
    {
        var collection = DbCentre.GetCollection<UserSession>();

        if (session.Id.IsEmpty)
        {
            session.Id = DbObjectId.NewId();
            await collection.InsertOneAsync(session);
        }
        else
        {
            var filter = Builders<UserSession>.Filter.Eq(s => s.Id, session.Id);
            await collection.ReplaceOneAsync(filter, session);
        }

        return session;
    }

    /// <summary>
    /// A null or empty ipAddress leaves LastIpAddress unchanged, while the activity time and
    /// request count are still updated.
    /// </summary>
    public async Task UpdateSessionActivityAsync(string sessionId, string ipAddress = null)
    {
        var collection = DbCentre.GetCollection<UserSession>();

        var filter = Builders<UserSession>.Filter.Eq(s => s.SessionId, sessionId);
        var update = Builders<UserSession>.Update
            .Set(s => s.LastActivityAt, DateTime.UtcNow)
            .Inc(s => s.RequestCount, 1);

        if (!string.IsNullOrEmpty(ipAddress))
        {
            update = update.Set(s => s.LastIpAddress, ipAddress);
        }

        await collection.UpdateOneAsync(filter, update);
    }

    /// <summary>
    /// Matches on SessionId, not Id. The default reason is stored unless the caller passes another
    /// one.
    /// </summary>
    public async Task TerminateSessionAsync(string sessionId, string reason = "User logout")
    {
        var collection = DbCentre.GetCollection<UserSession>();

        var filter = Builders<UserSession>.Filter.Eq(s => s.SessionId, sessionId);
        var update = Builders<UserSession>.Update
            .Set(s => s.Status, SessionStatus.Terminated)
            .Set(s => s.TerminatedAt, DateTime.UtcNow)
            .Set(s => s.TerminationReason, reason);

        await collection.UpdateOneAsync(filter, update);
    }

    /// <summary>
    /// Only Active sessions are moved to Expired, so Terminated sessions keep their status and
    /// termination details.
    /// </summary>
    public async Task CleanupExpiredSessionsAsync()
    {
        var collection = DbCentre.GetCollection<UserSession>();

        var filter = Builders<UserSession>.Filter.And(
            Builders<UserSession>.Filter.Lt(s => s.ExpiresAt, DateTime.UtcNow),
            Builders<UserSession>.Filter.Eq(s => s.Status, SessionStatus.Active)
        );

        var update = Builders<UserSession>.Update
            .Set(s => s.Status, SessionStatus.Expired);

        await collection.UpdateManyAsync(filter, update);
    }

    /// <summary>
    /// Example: with 7 active sessions and keepCount 5, the list is sorted newest first, the first
    /// 5 are skipped and the 2 oldest are terminated. A keepCount of 0 terminates every active
    /// session. The read and the updates are separate calls, so a session created in between is
    /// neither counted nor terminated.
    /// </summary>
    public async Task TerminateOldSessionsAsync(DbObjectId userId, int keepCount = 5)
    {
        var sessions = await DbCentre.GetCollection<UserSession>()
            .Find(Builders<UserSession>.Filter.And(
                Builders<UserSession>.Filter.Eq(s => s.UserId, userId),
                Builders<UserSession>.Filter.Eq(s => s.Status, SessionStatus.Active)
            ))
            .SortByDescending(s => s.CreatedAt)
            .ToListAsync();

        if (sessions.Count > keepCount)
        {
            var sessionsToTerminate = sessions.Skip(keepCount);
            foreach (var session in sessionsToTerminate)
            {
                // Each termination is its own awaited UpdateOneAsync call, run one after another
                // and looked up again by SessionId.
                await TerminateSessionAsync(session.SessionId, "Exceeded maximum concurrent sessions");
            }
        }
    }

    #endregion

    #region Cleanup and Maintenance

    /// <summary>
    /// Runs in order: the JWT sweep, then the session sweep, then the API-key sweep. A key is
    /// marked Expired only once its ExpiresAt is more than 30 days in the past: a key that expired
    /// 31 days ago is marked, one that expired 10 days ago is left alone. Revoked keys past that
    /// point are also rewritten to Expired.
    /// </summary>
    public async Task PerformCleanupAsync()
    {
        await CleanupExpiredJwtTokensAsync();
        await CleanupExpiredSessionsAsync();

        // Clean up old API keys
        var apiKeyCollection = DbCentre.GetCollection<ApiKey>();
        var filter = Builders<ApiKey>.Filter.And(
            Builders<ApiKey>.Filter.Lt(k => k.ExpiresAt, DateTime.UtcNow.AddDays(-30)),
            Builders<ApiKey>.Filter.Ne(k => k.Status, ApiKeyStatus.Expired)
        );

        var update = Builders<ApiKey>.Update
            .Set(k => k.Status, ApiKeyStatus.Expired);

        await apiKeyCollection.UpdateManyAsync(filter, update);
    }

    #endregion
}
