/*
 * Stores and reads email account records in MongoDB, scoping most reads to one merchant and hiding
 * records whose DeletedAt is set. Read methods build a filtered query on DbCentre.EmailAccounts
 * and then run it, while writes go through the typed collection from DbCentre.GetCollection.
 * DeleteAsync only marks a record: it loads it through GetByIdAsync and saves it through
 * UpdateAsync, after which no read here returns it. PermanentlyDeleteAsync and the three
 * single-field update methods filter by id alone, with no merchant or deletion check.
 */
using MongoDB.Driver;
using TorroZo.Common.Communications;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Communications;

/// <summary>
/// Repository for managing EmailAccount entities in MongoDB.
/// </summary>
public class EmailAccountRepository : DataRepository
{
    public EmailAccountRepository(TorroZo.Common.Global.OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Gets all email accounts for a merchant.
    /// </summary>
    public async Task<EmailAccountCollection> GetByMerchantIdAsync(DbObjectId merchantId, bool includeInactive = false)
    {
        var query = DbCentre.EmailAccounts
            .Where(a => a.OwnerMerchantId == merchantId && a.DeletedAt == null);

        // Soft-deleted accounts are already excluded above, so includeInactive only decides
        // whether accounts with IsActive false are returned.
        if (!includeInactive)
        {
            query = query.Where(a => a.IsActive);
        }

        // Newest accounts come first; the query is only sent to the database here.
        var accounts = await query.OrderByDescending(a => a.CreatedAt).ToListAsync();

        // No match yields an empty collection rather than null.
        var collection = new EmailAccountCollection();
        collection.AddRange(accounts);

        return collection;
    }

    /// <summary>
    /// Gets all email accounts for a user.
    /// </summary>
    public async Task<EmailAccountCollection> GetByUserIdAsync(DbObjectId userId, DbObjectId merchantId, bool includeInactive = false)
    {
        // Both ids must match, so a user id paired with another merchant's id returns nothing.
        var query = DbCentre.EmailAccounts
            .Where(a => a.UserId == userId && a.OwnerMerchantId == merchantId && a.DeletedAt == null);

        if (!includeInactive)
        {
            query = query.Where(a => a.IsActive);
        }

        var accounts = await query.OrderByDescending(a => a.CreatedAt).ToListAsync();

        var collection = new EmailAccountCollection();
        collection.AddRange(accounts);

        return collection;
    }

    /// <summary>
    /// Gets an email account by ID.
    /// </summary>
    public async Task<EmailAccount?> GetByIdAsync(DbObjectId accountId, DbObjectId merchantId)
    {
        // The nullable result covers a missing id, another merchant's account and a soft-deleted
        // one; DeleteAsync relies on that null.
        return await DbCentre.EmailAccounts
            .Where(a => a.Id == accountId && a.OwnerMerchantId == merchantId && a.DeletedAt == null)
            .FetchAsync();
    }

    /// <summary>
    /// Gets an email account by email address.
    /// </summary>
    public async Task<EmailAccount?> GetByEmailAsync(string email, DbObjectId merchantId)
    {
        // The address is matched by plain equality, with no case folding done here.
        return await DbCentre.EmailAccounts
            .Where(a => a.Email == email && a.OwnerMerchantId == merchantId && a.DeletedAt == null)
            .FetchAsync();
    }

    /// <summary>
    /// Creates a new email account.
    /// </summary>
    public async Task<EmailAccount> CreateAsync(EmailAccount account)
    {
        // Any Id already set is overwritten, so this always inserts a new document.
        account.Id = DbObjectId.NewId();
        account.CreatedAt = DateTime.UtcNow;
        account.UpdatedAt = DateTime.UtcNow;

        await DbCentre.GetCollection<EmailAccount>().InsertOneAsync(account);

        return account;
    }

    /// <summary>
    /// Updates an existing email account.
    /// </summary>
    public async Task<EmailAccount> UpdateAsync(EmailAccount account)
    {
        account.UpdatedAt = DateTime.UtcNow;

        var collection = DbCentre.GetCollection<EmailAccount>();
        // The match is on Id only, without merchant or DeletedAt checks. With IsUpsert false an
        // unknown id replaces nothing, yet the account is still returned with its new UpdatedAt.
        var filter = Builders<EmailAccount>.Filter.Eq(a => a.Id, account.Id);
        var replaceOptions = new ReplaceOptions { IsUpsert = false };

        await collection.ReplaceOneAsync(filter, account, replaceOptions);

        return account;
    }

    /// <summary>
    /// Deletes an email account (soft delete).
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId accountId, DbObjectId merchantId)
    {
        var account = await GetByIdAsync(accountId, merchantId);
        if (account == null) return false;

        // Setting DeletedAt is what makes every query in this class skip the record; UpdateAsync
        // sets UpdatedAt again when saving.
        account.DeletedAt = DateTime.UtcNow;
        account.IsActive = false;
        account.UpdatedAt = DateTime.UtcNow;

        await UpdateAsync(account);

        return true;
    }

    /// <summary>
    /// Permanently deletes an email account.
    /// </summary>
    public async Task<bool> PermanentlyDeleteAsync(DbObjectId accountId)
    {
        // No merchant or DeletedAt filter, so this also removes soft-deleted accounts; false means
        // no document matched the id.
        var collection = DbCentre.GetCollection<EmailAccount>();
        var filter = Builders<EmailAccount>.Filter.Eq(a => a.Id, accountId);

        var result = await collection.DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Updates unread count for an account.
    /// </summary>
    public async Task UpdateUnreadCountAsync(DbObjectId accountId, int unreadCount)
    {
        var collection = DbCentre.GetCollection<EmailAccount>();
        var filter = Builders<EmailAccount>.Filter.Eq(a => a.Id, accountId);
        // Only these two fields are changed with $set, so the rest of the document is left as
        // stored; an unknown id changes nothing and raises no error.
        var update = Builders<EmailAccount>.Update
            .Set(a => a.UnreadCount, unreadCount)
            .Set(a => a.UpdatedAt, DateTime.UtcNow);

        await collection.UpdateOneAsync(filter, update);
    }

    /// <summary>
    /// Updates last sync time for an account.
    /// </summary>
    public async Task UpdateLastSyncAsync(DbObjectId accountId, DateTime syncTime)
    {
        var collection = DbCentre.GetCollection<EmailAccount>();
        var filter = Builders<EmailAccount>.Filter.Eq(a => a.Id, accountId);
        // syncTime is stored as given, while UpdatedAt always takes the current UTC time.
        var update = Builders<EmailAccount>.Update
            .Set(a => a.LastSyncAt, syncTime)
            .Set(a => a.UpdatedAt, DateTime.UtcNow);

        await collection.UpdateOneAsync(filter, update);
    }

    /// <summary>
    /// Updates quota used for an account.
    /// </summary>
    public async Task UpdateQuotaUsedAsync(DbObjectId accountId, long quotaUsed)
    {
        var collection = DbCentre.GetCollection<EmailAccount>();
        var filter = Builders<EmailAccount>.Filter.Eq(a => a.Id, accountId);
        // quotaUsed replaces the stored value instead of being added to it.
        var update = Builders<EmailAccount>.Update
            .Set(a => a.QuotaUsed, quotaUsed)
            .Set(a => a.UpdatedAt, DateTime.UtcNow);

        await collection.UpdateOneAsync(filter, update);
    }

    /// <summary>
    /// Checks if an email account exists.
    /// </summary>
    public async Task<bool> EmailExistsAsync(string email, DbObjectId merchantId, DbObjectId? excludeAccountId = null)
    {
        var query = DbCentre.EmailAccounts
            .Where(a => a.Email == email && a.OwnerMerchantId == merchantId && a.DeletedAt == null);

        // Lets an edit ignore the account being edited, so saving account A with its own address
        // returns false.
        if (excludeAccountId.HasValue)
        {
            query = query.Where(a => a.Id != excludeAccountId.Value);
        }

        // Soft-deleted accounts are not counted, so their address can be used by a new account.
        var count = await query.CountAsync();
        return count > 0;
    }
}
