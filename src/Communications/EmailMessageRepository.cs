/*
 * Reads and writes email messages in MongoDB, using DbCentre's queryable EmailMessages for reads
 * and the raw driver collection for writes. Reads skip messages whose DeletedAt is set and are
 * scoped to one account. UpdateAsync, UpdateMetadataAsync and MoveToFolderAsync match by message
 * id alone. Deletion has two stages: DeleteAsync first moves a message to Trash, and a second call
 * on a message already in Trash stamps DeletedAt, which hides it from every query here.
 */
using MongoDB.Driver;
using TorroZo.Common.Communications;
using TorroZo.Common.Global;
using TorroZo.Repositories.Base;
using TorroZo.Restme.MongoDb.LinqToMongo;
using TorroZo.Restme.Utils.System;

namespace TorroZo.Data.Repositories.Communications;

public class EmailMessageRepository : DataRepository
{
    public EmailMessageRepository(OeCore oeCore) : base(oeCore)
    {
    }

    #region Query Operations

    /// <summary>
    /// Each supplied filter narrows the query further, and null filters are ignored. Page is
    /// 1-based. The returned totalCount covers every match across all pages, so callers can work
    /// out the page count.
    /// </summary>
    public async Task<(EmailMessageCollection messages, int totalCount)> GetByAccountIdAsync(
        DbObjectId accountId,
        EmailFolder? folder = null,
        bool? isUnread = null,
        bool? isStarred = null,
        string? searchTerm = null,
        string? fromEmail = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        int page = 1,
        int limit = 50)
    {
        var query = DbCentre.EmailMessages
            .Where(m => m.AccountId == accountId && m.DeletedAt == null);

        if (folder.HasValue)
            query = query.Where(m => m.Folder == folder.Value);

        // The filter is inverted because the stored flag is IsRead: isUnread true keeps messages
        // whose IsRead is false.
        if (isUnread.HasValue)
            query = query.Where(m => m.IsRead == !isUnread.Value);

        if (isStarred.HasValue)
            query = query.Where(m => m.IsStarred == isStarred.Value);

        if (!string.IsNullOrEmpty(fromEmail))
            query = query.Where(m => m.From.Email == fromEmail);

        if (startDate.HasValue)
            query = query.Where(m => m.ReceivedAt >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(m => m.ReceivedAt <= endDate.Value);

        if (!string.IsNullOrEmpty(searchTerm))
        {
            // A message matches when the term appears in any one of the subject, plain-text body,
            // sender address or sender name.
            query = query.Where(m =>
                m.Subject.Contains(searchTerm) ||
                m.BodyPlainText!.Contains(searchTerm) ||
                m.From.Email.Contains(searchTerm) ||
                m.From.Name!.Contains(searchTerm));
        }

        // The count runs on the filtered query before sorting and paging, so the total is
        // unaffected by page and limit.
        var totalCount = (int)await query.CountAsync();

        // With page 3 and limit 50, skip is 100, so the newest-first results 101 to 150 are
        // returned.
        var skip = (page - 1) * limit;
        var messages = await query
            .OrderByDescending(m => m.ReceivedAt)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();

        var messageCollection = new EmailMessageCollection();
        messageCollection.AddRange(messages);

        return (messageCollection, totalCount);
    }

    /// <summary>
    /// The account condition means a message id belonging to another account finds nothing, just
    /// like a deleted or missing id.
    /// </summary>
    public async Task<EmailMessage?> GetByIdAsync(DbObjectId messageId, DbObjectId accountId)
    {
        return await DbCentre.EmailMessages
            .Where(m => m.Id == messageId && m.AccountId == accountId && m.DeletedAt == null)
            .FetchAsync();
    }

    /// <summary>
    /// Results are sorted oldest first, so the thread reads in the order it was received.
    /// </summary>
    public async Task<EmailMessageCollection> GetByThreadIdAsync(string threadId, DbObjectId accountId)
    {
        var messages = await DbCentre.EmailMessages
            .Where(m => m.ThreadId == threadId && m.AccountId == accountId && m.DeletedAt == null)
            .OrderBy(m => m.ReceivedAt)
            .ToListAsync();

        var messageCollection = new EmailMessageCollection();
        messageCollection.AddRange(messages);

        return messageCollection;
    }

    #endregion

    #region Mutation Operations

    /// <summary>
    /// Any Id, CreatedAt or UpdatedAt already on the message is overwritten, and the same instance
    /// is returned with those values set.
    /// </summary>
    public async Task<EmailMessage> CreateAsync(EmailMessage message)
    {
        message.Id = DbObjectId.NewId();
        message.CreatedAt = DateTime.UtcNow;
        message.UpdatedAt = DateTime.UtcNow;

        // Generate snippet if not provided
        if (!string.IsNullOrEmpty(message.BodyPlainText) && string.IsNullOrEmpty(message.Snippet))
        {
            // A snippet is taken only when the body has text and no snippet was given. A
            // 400-character body yields its first 150 characters, and a 90-character body is used
            // whole.
            message.Snippet = message.BodyPlainText.Length > 150
                ? message.BodyPlainText.Substring(0, 150)
                : message.BodyPlainText;
        }

        var collection = DbCentre.GetCollection<EmailMessage>();
        await collection.InsertOneAsync(message);

        return message;
    }

    public async Task<EmailMessage> UpdateAsync(EmailMessage message)
    {
        message.UpdatedAt = DateTime.UtcNow;

        var collection = DbCentre.GetCollection<EmailMessage>();
        var filter = Builders<EmailMessage>.Filter.Eq(m => m.Id, message.Id);

        // The whole stored document is replaced by this instance. With upsert off, an id that is
        // not in the collection leaves the collection unchanged.
        await collection.ReplaceOneAsync(filter, message, new ReplaceOptions { IsUpsert = false });

        return message;
    }

    /// <summary>
    /// Only the fields whose arguments are supplied are set. UpdatedAt is always added, so Combine
    /// never receives an empty list.
    /// </summary>
    public async Task UpdateMetadataAsync(DbObjectId messageId,
        bool? isRead = null, bool? isStarred = null, List<string>? labels = null)
    {
        var collection = DbCentre.GetCollection<EmailMessage>();
        var filter = Builders<EmailMessage>.Filter.Eq(m => m.Id, messageId);

        var updates = new List<UpdateDefinition<EmailMessage>>();

        if (isRead.HasValue)
        {
            updates.Add(Builders<EmailMessage>.Update.Set(m => m.IsRead, isRead.Value));
            // ReadAt is stamped only when a message is marked read. Marking it unread keeps the
            // earlier ReadAt.
            if (isRead.Value)
                updates.Add(Builders<EmailMessage>.Update.Set(m => m.ReadAt, DateTime.UtcNow));
        }

        if (isStarred.HasValue)
            updates.Add(Builders<EmailMessage>.Update.Set(m => m.IsStarred, isStarred.Value));

        if (labels != null)
            updates.Add(Builders<EmailMessage>.Update.Set(m => m.Labels, labels));

        updates.Add(Builders<EmailMessage>.Update.Set(m => m.UpdatedAt, DateTime.UtcNow));

        var update = Builders<EmailMessage>.Update.Combine(updates);
        await collection.UpdateOneAsync(filter, update);
    }

    public async Task<int> MoveToFolderAsync(List<DbObjectId> messageIds, EmailFolder targetFolder)
    {
        var collection = DbCentre.GetCollection<EmailMessage>();
        // Ids that are not found are ignored. This filter does not check the account or DeletedAt.
        var filter = Builders<EmailMessage>.Filter.In(m => m.Id, messageIds);

        var update = Builders<EmailMessage>.Update
            .Set(m => m.Folder, targetFolder)
            .Set(m => m.UpdatedAt, DateTime.UtcNow);

        var result = await collection.UpdateManyAsync(filter, update);
        // The driver's long count is narrowed to int. Because UpdatedAt always changes, every
        // matched document counts as modified.
        return (int)result.ModifiedCount;
    }

    /// <summary>
    /// The method returns how many of the requested ids belonging to this account and not yet
    /// deleted were acted on. Ids that are missing, belong to another account or are already
    /// soft-deleted do not count. Each message costs its own write.
    /// </summary>
    public async Task<int> DeleteAsync(List<DbObjectId> messageIds, DbObjectId accountId)
    {
        // First, get the messages to check their current folder; soft-deleted ones are skipped
        var messages = await DbCentre.EmailMessages
            .Where(m => messageIds.Contains(m.Id) && m.AccountId == accountId && m.DeletedAt == null)
            .ToListAsync();

        var collection = DbCentre.GetCollection<EmailMessage>();
        var deletedCount = 0;

        foreach (var message in messages)
        {
            // A message already in Trash stays in Trash and only gets DeletedAt, so from then on
            // it drops out of every query in this repository.
            if (message.Folder == EmailFolder.Trash)
            {
                // Already in trash - permanently delete by marking DeletedAt
                var filter = Builders<EmailMessage>.Filter.Eq(m => m.Id, message.Id);
                var update = Builders<EmailMessage>.Update.Set(m => m.DeletedAt, DateTime.UtcNow);
                await collection.UpdateOneAsync(filter, update);
                deletedCount++;
            }
            else
            {
                // Not in trash - move to trash
                message.Folder = EmailFolder.Trash;
                message.UpdatedAt = DateTime.UtcNow;
                // UpdateAsync replaces the whole fetched document, so the folder change is saved
                // together with every other field as it was read.
                await UpdateAsync(message);
                deletedCount++;
            }
        }

        return deletedCount;
    }

    #endregion

    #region Summary Operations

    /// <summary>
    /// Leaving the folder out counts unread messages across all folders of the account.
    /// </summary>
    public async Task<int> GetUnreadCountAsync(DbObjectId accountId, EmailFolder? folder = null)
    {
        var query = DbCentre.EmailMessages
            .Where(m => m.AccountId == accountId && m.IsRead == false && m.DeletedAt == null);

        if (folder.HasValue)
            query = query.Where(m => m.Folder == folder.Value);

        return (int)await query.CountAsync();
    }

    public async Task<Dictionary<EmailFolder, int>> GetCountsByFolderAsync(DbObjectId accountId)
    {
        // All live messages of the account are loaded and then grouped in memory, not counted by
        // the database.
        var messages = await DbCentre.EmailMessages
            .Where(m => m.AccountId == accountId && m.DeletedAt == null)
            .ToListAsync();

        var counts = messages
            .GroupBy(m => m.Folder)
            .ToDictionary(g => g.Key, g => g.Count());

        // Ensure all folders are represented
        foreach (var folderValue in Enum.GetValues(typeof(EmailFolder)))
        {
            // Folders with no messages get 0. If only Inbox has messages, every other EmailFolder
            // value still maps to 0, so callers can index any folder.
            var folder = (EmailFolder)folderValue;
            if (!counts.ContainsKey(folder))
                counts[folder] = 0;
        }

        return counts;
    }

    public async Task<Dictionary<EmailFolder, int>> GetUnreadCountsByFolderAsync(DbObjectId accountId)
    {
        // Same as GetCountsByFolderAsync, but only unread messages are loaded, so each folder's
        // value is its unread count.
        var messages = await DbCentre.EmailMessages
            .Where(m => m.AccountId == accountId && m.IsRead == false && m.DeletedAt == null)
            .ToListAsync();

        var counts = messages
            .GroupBy(m => m.Folder)
            .ToDictionary(g => g.Key, g => g.Count());

        // Ensure all folders are represented
        foreach (var folderValue in Enum.GetValues(typeof(EmailFolder)))
        {
            var folder = (EmailFolder)folderValue;
            if (!counts.ContainsKey(folder))
                counts[folder] = 0;
        }

        return counts;
    }

    #endregion
}
