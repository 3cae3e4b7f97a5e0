/*
 * Reads, writes, searches and deletes stored email messages in a document collection. Each method
 * builds its own query over the collection from the inherited DbCentre, and no state is kept
 * between calls. Lookups by record id or mailbox id compare the string form of the stored id with
 * the given string. CreateAsync lets failures reach the caller, while every other method turns an
 * exception into null, false or an empty sequence, so callers cannot tell a failure from a miss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Obelisk.Email;

public class EmailMessageRepository : DataRepository
{
    public EmailMessageRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<EmailMessage> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<EmailMessage>(DbCentre.GetCollection<EmailMessage>());
            // Returns null when no message's id string equals id, which is the same result a
            // failed query gives.
            return await mongoQuery.Query(m => m.Id.ToString() == id).FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<EmailMessage> GetByMessageIdAsync(string messageId, CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<EmailMessage>(DbCentre.GetCollection<EmailMessage>());
            // MessageId is matched exactly; if several documents share it, only the first one the
            // query yields is returned.
            return await mongoQuery.Query(m => m.MessageId == messageId).FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<IEnumerable<EmailMessage>> GetByMailboxIdAsync(string mailboxId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<EmailMessage>(DbCentre.GetCollection<EmailMessage>());
            // The whole result is collected into a list, so a mailbox with no messages yields an
            // empty list rather than null.
            return await mongoQuery.Query(m => m.MailboxId.ToString() == mailboxId)
                .ToListAsync();
        }
        catch (Exception)
        {
            return Enumerable.Empty<EmailMessage>();
        }
    }

    public async Task<string> CreateAsync(EmailMessage emailMessage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<EmailMessage>(DbCentre.GetCollection<EmailMessage>());
            var result = await mongoQuery.InsertOneAsync(emailMessage);
            // The inserted document's id is returned as a string, the form that GetByIdAsync and
            // DeleteAsync take.
            return result.Id.ToString();
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<bool> UpdateAsync(EmailMessage emailMessage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only these six fields are overwritten, keyed by stored field names. A null sender
            // address, sender name or HTML body is stored as an empty string, while a null subject
            // or plain-text body is written as null.
            var updateDefinition = new Dictionary<string, object>
            {
                { "subject", emailMessage.Subject },
                { "from_address", emailMessage.FromAddress ?? "" },
                { "from_name", emailMessage.FromName ?? "" },
                { "body_text", emailMessage.BodyText },
                { "body_html", emailMessage.BodyHtml ?? "" },
                { "modified_on_utc", DateTime.UtcNow }
            };

            var mongoQuery = new MongoQuery<EmailMessage>(DbCentre.GetCollection<EmailMessage>());
            // Id is compared directly rather than by its string form, so emailMessage must carry
            // the id of an existing document.
            var result = await mongoQuery.Query(m => m.Id == emailMessage.Id)
                .UpdateOneAsync(updateDefinition);
            // False when no document matched or nothing was modified, and also when the update
            // throws.
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<EmailMessage>(DbCentre.GetCollection<EmailMessage>());
            // Removes at most one document, and reports true only when one was actually deleted.
            var result = await mongoQuery.Query(m => m.Id.ToString() == id).DeleteOneAsync();
            return result.DeletedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<IEnumerable<EmailMessage>> SearchAsync(string query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoQuery = new MongoQuery<EmailMessage>(DbCentre.GetCollection<EmailMessage>());
            // A message matches when query occurs in any of these four fields, e.g. "invoice"
            // matches a subject "Your invoice" even if the body lacks the word.
            return await mongoQuery.Query(m =>
                    m.Subject.Contains(query) ||
                    m.FromAddress.Contains(query) ||
                    m.FromName.Contains(query) ||
                    m.BodyText.Contains(query))
                .ToListAsync();
        }
        catch (Exception)
        {
            return Enumerable.Empty<EmailMessage>();
        }
    }
}
