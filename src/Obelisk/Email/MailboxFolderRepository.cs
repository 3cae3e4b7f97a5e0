/*
 * Stores mailbox folders as MongoDB documents and reads them back by id, by mailbox, by path
 * within a mailbox, and by parent folder. Deletion is soft: DeleteAsync sets is_deleted, and the
 * list, path, sub-folder and existence queries skip such folders, but GetByIdAsync does not. On
 * failure, reads return null or an empty list and UpdateAsync and DeleteAsync return false, while
 * CreateAsync and ExistsAsync pass the exception on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Obelisk.Email;

/// <summary>
/// Each method builds a new MongoQuery over the MailboxFolder collection from DbCentre, so no query
/// state is shared between calls.
/// </summary>
public class MailboxFolderRepository(OeCore oeCore) : DataRepository(oeCore)
{
    /// <summary>
    /// Get folder by ID
    /// </summary>
    public async Task<MailboxFolder> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // There is no IsDeleted filter here, so a soft-deleted folder is still returned by its
            // id.
            return await new MongoQuery<MailboxFolder>(DbCentre.GetCollection<MailboxFolder>())
                .Query(f => f.Id.ToString() == id)
                .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Get all folders for a mailbox
    /// </summary>
    public async Task<IEnumerable<MailboxFolder>> GetByMailboxIdAsync(string mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Results are ordered by SortOrder, with ties broken by Name; two folders with
            // SortOrder 1 named "Archive" and "Drafts" come back in that order.
            return await new MongoQuery<MailboxFolder>(DbCentre.GetCollection<MailboxFolder>())
                .Query(f => f.MailboxId.ToString() == mailboxId && !f.IsDeleted)
                .OrderBy(f => f.SortOrder)
                .ThenBy(f => f.Name)
                .ToListAsync();
        }
        catch (Exception)
        {
            // Callers get the same empty list for a failed query as for a mailbox with no folders.
            return new List<MailboxFolder>();
        }
    }

    /// <summary>
    /// Get folder by path within a mailbox
    /// </summary>
    public async Task<MailboxFolder> GetByPathAsync(string mailboxId, string path, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<MailboxFolder>(DbCentre.GetCollection<MailboxFolder>())
                .Query(f => f.MailboxId.ToString() == mailboxId && f.Path == path && !f.IsDeleted)
                .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Create a new folder
    /// </summary>
    public async Task<MailboxFolder> CreateAsync(MailboxFolder folder, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any Id the caller set is replaced. The passed object itself is changed and returned,
            // so the caller also sees the new id and timestamps.
            folder.Id = DbObjectId.NewId();
            // Each timestamp reads the clock separately, so the three values can differ by a few
            // ticks.
            folder.CreatedOnUtc = DateTime.UtcNow;
            folder.CreatedAt = DateTime.UtcNow;
            folder.UpdatedAt = DateTime.UtcNow;

            await new MongoQuery<MailboxFolder>(DbCentre.GetCollection<MailboxFolder>())
                .InsertOneAsync(folder);

            return folder;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Update an existing folder
    /// </summary>
    public async Task<bool> UpdateAsync(MailboxFolder folder, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only these seven fields are written, so SortOrder, MailboxId, ParentFolderId and
            // IsDeleted keep their stored values. A null ParentPath is stored as an empty string,
            // which ExistsAsync treats the same as a null root path.
            var updateDefinition = new Dictionary<string, object>
            {
                { "name", folder.Name },
                { "path", folder.Path },
                { "parent_path", folder.ParentPath ?? string.Empty },
                { "modified_on_utc", DateTime.UtcNow },
                { "updated_at", DateTime.UtcNow },
                { "is_active", folder.IsActive },
                { "is_subscribed", folder.IsSubscribed }
            };

            var result = await new MongoQuery<MailboxFolder>(DbCentre.GetCollection<MailboxFolder>())
                .Query(f => f.Id == folder.Id)
                .UpdateOneAsync(updateDefinition);

            // Returns false when no document has folder.Id.
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Delete a folder (soft delete)
    /// </summary>
    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // The document stays in the collection, so its path and name remain visible to
            // GetByIdAsync only.
            var deleteDefinition = new Dictionary<string, object>
            {
                { "is_deleted", true },
                { "modified_on_utc", DateTime.UtcNow },
                { "updated_at", DateTime.UtcNow }
            };

            var result = await new MongoQuery<MailboxFolder>(DbCentre.GetCollection<MailboxFolder>())
                .Query(f => f.Id.ToString() == id)
                .UpdateOneAsync(deleteDefinition);

            // Deleting an already deleted folder still returns true, because the timestamps change
            // on every call.
            return result.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Get sub-folders of a parent folder
    /// </summary>
    public async Task<IEnumerable<MailboxFolder>> GetSubFoldersAsync(string parentFolderId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Children are matched by ParentFolderId, whereas ExistsAsync matches on the
            // ParentPath string.
            return await new MongoQuery<MailboxFolder>(DbCentre.GetCollection<MailboxFolder>())
                .Query(f => f.ParentFolderId.ToString() == parentFolderId && !f.IsDeleted)
                .OrderBy(f => f.SortOrder)
                .ThenBy(f => f.Name)
                .ToListAsync();
        }
        catch (Exception)
        {
            return new List<MailboxFolder>();
        }
    }

    /// <summary>
    /// Check if a folder with the given name exists under a parent path within a mailbox
    /// </summary>
    public async Task<bool> ExistsAsync(string mailboxId, string name, string parentPath = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var query = new MongoQuery<MailboxFolder>(DbCentre.GetCollection<MailboxFolder>())
                .Query(f => f.MailboxId.ToString() == mailboxId && f.Name == name && !f.IsDeleted);

            // Each extra Query call narrows the filter further, on top of the mailbox and name
            // match.
            if (!string.IsNullOrEmpty(parentPath))
            {
                query = query.Query(f => f.ParentPath == parentPath);
            }
            else
            {
                // A root folder may be stored with a null or an empty ParentPath, so both values
                // count as no parent.
                query = query.Query(f => f.ParentPath == null || f.ParentPath == "");
            }

            return await query.AnyAsync();
        }
        catch (Exception)
        {
            // A failed query reaches the caller rather than reporting that no folder exists.
            throw;
        }
    }
}
