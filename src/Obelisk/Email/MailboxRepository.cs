using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using TorroZo;
using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Obelisk.Email;

/// <summary>
/// Repository for mailboxes and their storage usage; reads other than ExistsAsync return null,
/// empty or zero on failure rather than throwing.
/// </summary>
public class MailboxRepository(OeCore oeCore) : DataRepository(oeCore)
{
    /// <summary>
    /// Get mailbox by ID
    /// </summary>
    public async Task<Mailbox> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .Query(m => m.Id.ToString() == id)
                .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Get mailbox by user ID
    /// </summary>
    public async Task<Mailbox> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // If several mailboxes share a user id, an arbitrary first one is returned.
            return await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .Query(m => m.UserId.ToString() == userId)
                .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Get mailbox by email address
    /// </summary>
    public async Task<Mailbox> GetByEmailAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            // The address must match exactly; no case folding is applied here.
            return await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .Query(m => m.EmailAddress == emailAddress)
                .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Get all mailboxes for a domain
    /// </summary>
    public async Task<IEnumerable<Mailbox>> GetByDomainAsync(string domain, CancellationToken cancellationToken = default)
    {
        try
        {
            // Matches on the "@" plus domain suffix, so "example.com" does not match an address at
            // "mail.example.com".
            return await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .Query(m => m.EmailAddress.EndsWith("@" + domain))
                .ToListAsync();
        }
        catch (Exception)
        {
            return Enumerable.Empty<Mailbox>();
        }
    }

    /// <summary>
    /// Create a new mailbox
    /// </summary>
    public async Task<string> CreateAsync(Mailbox mailbox, CancellationToken cancellationToken = default)
    {
        try
        {
            // The returned document's Id is used as the new mailbox id; insert failures propagate
            // to the caller.
            var insertedMailbox = await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .InsertOneAsync(mailbox);

            return insertedMailbox.Id.ToString();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Update an existing mailbox
    /// </summary>
    public async Task<bool> UpdateAsync(Mailbox mailbox, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only address, display name and modification time are written; usage is changed
            // through UpdateUsageAsync.
            var updateDefinition = new Dictionary<string, object>
            {
                { "email_address", mailbox.EmailAddress },
                { "display_name", mailbox.DisplayName },
                { "modified_on_utc", DateTime.UtcNow }
            };

            var result = await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .Query(m => m.Id == mailbox.Id)
                .UpdateOneAsync(updateDefinition);

            // Returns false when the values are already unchanged, even though the mailbox exists.
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Delete a mailbox
    /// </summary>
    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Removes the document outright, unlike folders; its folders and messages are left in
            // place here.
            var result = await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .Query(m => m.Id.ToString() == id)
                .DeleteOneAsync();

            return result.DeletedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Check if mailbox exists for email address
    /// </summary>
    public async Task<bool> ExistsAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .Query(m => m.EmailAddress == emailAddress)
                .FirstOrDefaultAsync();

            return mailbox != null;
        }
        catch (Exception)
        {
            // A failed lookup reaches the caller rather than reporting that the address is free.
            throw;
        }
    }

    /// <summary>
    /// Calculate current usage for a mailbox
    /// </summary>
    public async Task<long> CalculateCurrentUsageAsync(string mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Loads every non-deleted message into memory just to add up sizes; the cost grows
            // with mailbox size.
            var emails = await new MongoQuery<EmailMessage>(DbCentre.GetCollection<EmailMessage>())
                .Query(e => e.MailboxId.ToString() == mailboxId && !e.IsDeleted)
                .ToListAsync();

            // Example: messages of 1200 and 800 bytes give a usage of 2000.
            return emails.Sum(e => e.Size);
        }
        catch (Exception)
        {
            // Zero is returned on failure as well as for an empty mailbox.
            return 0;
        }
    }

    /// <summary>
    /// Update mailbox usage
    /// </summary>
    public async Task<bool> UpdateUsageAsync(string mailboxId, long newUsage, CancellationToken cancellationToken = default)
    {
        try
        {
            var updateDefinition = new Dictionary<string, object>
            {
                { "used_size", newUsage },
                { "updated_at", DateTime.UtcNow }
            };

            var result = await new MongoQuery<Mailbox>(DbCentre.GetCollection<Mailbox>())
                .Query(m => m.Id.ToString() == mailboxId)
                .UpdateOneAsync(updateDefinition);

            // Writing the same usage again still changes updated_at, so this is false mainly when
            // no mailbox matches.
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Increment mailbox usage
    /// </summary>
    public async Task<bool> IncrementUsageAsync(string mailboxId, long sizeChange, CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await GetByIdAsync(mailboxId, cancellationToken);
            if (mailbox == null)
                return false;

            // The change is added to the stored total in the database, so concurrent increments
            // all count. Clamped at zero; for example 500 used minus 800 gives 0, not -300.
            var addUsage = new BsonDocument("$set", new BsonDocument
            {
                { "used_size", new BsonDocument("$max", new BsonArray { 0L, new BsonDocument("$add", new BsonArray { "$used_size", sizeChange }) }) },
                { "updated_at", DateTime.UtcNow }
            });
            var result = await DbCentre.GetCollection<Mailbox>()
                .UpdateOneAsync(m => m.Id.ToString() == mailboxId, Builders<Mailbox>.Update.Pipeline(new[] { addUsage }), cancellationToken: cancellationToken);

            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
