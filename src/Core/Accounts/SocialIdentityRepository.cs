/*
 * Stores and looks up links between a contact and an external social login provider in a MongoDB
 * collection. Every lookup goes through the DbCentre.SocialIdentities query and returns only links
 * with IsActive set, while writes go through the typed collection. CreateAsync stamps a new id,
 * the link and last-used times and the active flag, then hands off to SaveAsync, which upserts the
 * whole document by id; the other writes change single fields in place. Nothing here deletes a
 * link: deactivation clears IsActive, which hides it from every lookup.
 */
using System.Linq.Expressions;
using MongoDB.Driver;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Core.Accounts;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Core.Accounts;

public class SocialIdentityRepository(OeCore oeCore) : DataRepository(oeCore)
{
    public async Task<SocialIdentity?> GetByContactAndProviderAsync(DbObjectId contactId, SocialProvider provider)
    {
        // No ordering is applied, so if more than one active link matches, which one comes back is
        // not fixed; null means no active match.
        return await DbCentre.SocialIdentities
            .Where(si => si.ContactId == contactId && si.Provider == provider && si.IsActive)
            .FirstOrDefaultAsync();
    }

    public async Task<SocialIdentity?> GetByProviderUserIdAsync(SocialProvider provider, string providerUserId)
    {
        return await DbCentre.SocialIdentities
            .Where(si => si.Provider == provider && si.ProviderUserId == providerUserId && si.IsActive)
            .FirstOrDefaultAsync();
    }

    public async Task<List<SocialIdentity>> GetByContactIdAsync(DbObjectId contactId)
    {
        return await DbCentre.SocialIdentities
            .Where(si => si.ContactId == contactId && si.IsActive)
            .ToListAsync();
    }

    public async Task<SocialIdentity?> GetByProviderEmailAsync(SocialProvider provider, string email)
    {
        return await DbCentre.SocialIdentities
            .Where(si => si.Provider == provider && si.Email == email && si.IsActive)
            .FirstOrDefaultAsync();
    }

    public async Task<SocialIdentity> CreateAsync(SocialIdentity socialIdentity)
    {
        // Any id the caller set is overwritten, so the upsert in SaveAsync always inserts a new
        // document instead of replacing an existing one.
        socialIdentity.Id = DbObjectId.NewId();
        socialIdentity.LinkedOnUtc = DateTime.UtcNow;
        socialIdentity.LastUsedUtc = DateTime.UtcNow;
        socialIdentity.IsActive = true;
        return await SaveAsync(socialIdentity);
    }

    public async Task<SocialIdentity> UpdateAsync(SocialIdentity socialIdentity)
    {
        return await SaveAsync(socialIdentity);
    }

    public async Task<SocialIdentity> SaveAsync(SocialIdentity socialIdentity)
    {
        var collection = DbCentre.GetCollection<SocialIdentity>();
        var filter = Builders<SocialIdentity>.Filter.Eq(si => si.Id, socialIdentity.Id);
        // With IsUpsert the document is inserted when no id matches and otherwise replaced whole,
        // so any field left unset on the object overwrites the stored value.
        await collection.ReplaceOneAsync(filter, socialIdentity, new ReplaceOptions { IsUpsert = true });
        return socialIdentity;
    }

    public async Task<bool> DeactivateAsync(DbObjectId socialIdentityId)
    {
        var collection = DbCentre.GetCollection<SocialIdentity>();
        var filter = Builders<SocialIdentity>.Filter.Eq(si => si.Id, socialIdentityId);
        var update = Builders<SocialIdentity>.Update.Set(si => si.IsActive, false);

        var result = await collection.UpdateOneAsync(filter, update);
        // ModifiedCount counts only documents actually changed, so this is false both when the id
        // does not exist and when the link is already inactive.
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Matches the active link of the contact and provider, so an older inactive link for the same
    /// provider is not the one hit.
    /// </summary>
    public async Task<bool> DeactivateByContactAndProviderAsync(DbObjectId contactId, SocialProvider provider)
    {
        var collection = DbCentre.GetCollection<SocialIdentity>();
        var filter = Builders<SocialIdentity>.Filter.And(
            Builders<SocialIdentity>.Filter.Eq(si => si.ContactId, contactId),
            Builders<SocialIdentity>.Filter.Eq(si => si.Provider, provider),
            Builders<SocialIdentity>.Filter.Eq(si => si.IsActive, true)
        );
        var update = Builders<SocialIdentity>.Update.Set(si => si.IsActive, false);

        // UpdateOneAsync changes at most one document, so if several active links share this
        // contact and provider, the others stay active.
        var result = await collection.UpdateOneAsync(filter, update);
        return result.ModifiedCount > 0;
    }

    public async Task UpdateLastUsedAsync(DbObjectId socialIdentityId)
    {
        var collection = DbCentre.GetCollection<SocialIdentity>();
        var filter = Builders<SocialIdentity>.Filter.Eq(si => si.Id, socialIdentityId);
        var update = Builders<SocialIdentity>.Update.Set(si => si.LastUsedUtc, DateTime.UtcNow);
        // The result is not checked, so an unknown id passes without error.
        await collection.UpdateOneAsync(filter, update);
    }

    public async Task UpdateTokensAsync(DbObjectId socialIdentityId, string? accessToken, string? refreshToken, DateTime expiresUtc)
    {
        var collection = DbCentre.GetCollection<SocialIdentity>();
        var filter = Builders<SocialIdentity>.Filter.Eq(si => si.Id, socialIdentityId);
        // Null token arguments are written as null and clear the stored tokens; the refresh also
        // counts as a use, so LastUsedUtc moves too.
        var update = Builders<SocialIdentity>.Update
            .Set(si => si.AccessToken, accessToken)
            .Set(si => si.RefreshToken, refreshToken)
            .Set(si => si.TokenExpiresUtc, expiresUtc)
            .Set(si => si.LastUsedUtc, DateTime.UtcNow);
        await collection.UpdateOneAsync(filter, update);
    }

    public async Task<bool> IsEmailLinkedAsync(string email)
    {
        // Checks across all providers, unlike GetByProviderEmailAsync, which is limited to one.
        return await DbCentre.SocialIdentities
            .Where(si => si.Email == email && si.IsActive)
            .AnyAsync();
    }

    public async Task<List<SocialIdentity>> GetExpiredTokensAsync()
    {
        // The time is read once for the query; the comparison is strict, so a token expiring
        // exactly now is not returned, and links with no expiry are skipped.
        var now = DateTime.UtcNow;
        return await DbCentre.SocialIdentities
            .Where(si => si.IsActive && si.TokenExpiresUtc.HasValue && si.TokenExpiresUtc < now)
            .ToListAsync();
    }
}
