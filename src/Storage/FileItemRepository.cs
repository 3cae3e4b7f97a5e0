/*
 * Reads and writes file item records in the database and, for records with a mapped storage type
 * and a direct access path, uploads their content to the matching storage server. Legacy lookups
 * go by a numeric legacy id, while the others go by object id, owner merchant, storage type or
 * path, and listing and path lookups skip deleted records. Create and update both call
 * GetStorageServer to pick the server. They upload first and only then insert or replace the
 * record, so an upload that throws leaves the database untouched.
 */
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Storage;

using TorroZo.Common.Global;
using TorroZo.Common.Old.Storage;
using TorroZo.Common.Storage;

public class FileItemRepository : DataRepository
{
    public FileItemRepository(OeCore oeCore)
    : base(oeCore) { }

    public async Task<LegacyFileItem> GetFileItemAsync(long fileItemId)
    {
        // Ids of zero or below are treated as absent and never reach the database.
        if(fileItemId <= 0) return null;
        return await DbCentre.LegacyFileItems.Where(fi => fi.LegacyId == fileItemId)
                .FetchAsync();
    }

    public async Task<DbObjectId?> GetFileItemIdAsync(long fileItemId)
    {
        if(fileItemId <= 0) return null;
        var ids = await DbCentre.LegacyFileItems.Where(fi => fi.LegacyId == fileItemId)
            .Select(fi => fi.Id)
            .FetchAsync();
        // Only the first matching id is returned, and an empty result gives null rather than an
        // empty id.
        return ids.Count > 0 ? ids[0] : (DbObjectId?)null;
    }

    public async Task<FileItem> GetFileItemAsync(DbObjectId id)
    {
        if(id.IsEmpty) return null;

        return await DbCentre.FileItems.Where(fi => fi.Id == id)
            .FetchAsync();
    }

    public async Task<FileItemCollection> GetFileItemsAsync(FileItemQuery query)
    {
        // A null query makes the conditional yield null, which is not false, so both a missing
        // query and a null or empty owner return an empty collection.
        if(query?.OwnerMerchantId.IsNullOrEmpty() != false)
            return new FileItemCollection();

        var items = await DbCentre.FileItems.Where(
                fi => fi.OwnerMerchantId == query.OwnerMerchantId
            )
            .Where(query.StorageType == null, // without a storage type, files of every type
                fi => fi.StorageType == query.StorageType
            )
            .Where(
                fi => fi.Status != EntityStatus.Deleted
            )
            .OrderByDescending(
                fi => fi.CreatedOnUtc
            )
            .Skip(query.PageIndex * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();
        var fileItemCollection = new FileItemCollection();
        fileItemCollection.AddRange(items);
        return fileItemCollection;
    }
    
    public async Task<FileItem> GetFileItemByPathAsync(
        DbObjectId merchantId, StorageType storageType, string directAccessPath)
    {
        if(merchantId.IsNullOrEmpty() || string.IsNullOrEmpty(directAccessPath)) return null;
        return await DbCentre.FileItems.Where(fi => fi.OwnerMerchantId == merchantId)
            .Where(fi => fi.StorageType == storageType)
            .Where(fi => fi.DirectAccessPath == directAccessPath)
            .Where(fi => fi.Status != EntityStatus.Deleted)
            .FetchAsync();
    }

    public async Task<FileItem> CreateFileItemAsync(FileItem newFileItem, Stream data)
    {
        // A null newFileItem fails the name check before FileSize is read. A null stream gives a
        // null length, and that does not satisfy the <= 0 test.
        if(data?.Length <= 0 || string.IsNullOrEmpty(newFileItem?.Name) || newFileItem.FileSize <= 0)
            return null;
        newFileItem.Id = DbObjectId.NewId();
        newFileItem.CreatedOnUtc = DateTime.UtcNow;
        newFileItem.LastTimeModifiedUtc = DateTime.UtcNow;
        newFileItem.Status = EntityStatus.Active;
        var targetStorageServer = GetStorageServer(newFileItem.StorageType);

        // When no server maps to the type or the path is empty, the record is still inserted
        // without any upload.
        if(targetStorageServer != null && !string.IsNullOrEmpty(newFileItem.DirectAccessPath))
            await targetStorageServer.PostAsync(newFileItem.DirectAccessPath, data);

        await DbCentre.FileItems.InsertOneAsync(newFileItem);
        return newFileItem;
    }


    public async Task<FileItem> UpdateFileItemAsync(FileItem fileItem, Stream data = null)
    {
        if(fileItem == null) return null;
        fileItem.LastTimeModifiedUtc = DateTime.UtcNow;
        // Without non-empty data only the modified time changes; the record is written back
        // either way.
        if(data?.Length > 0)
        {
            var targetStorageServer = GetStorageServer(fileItem.StorageType);
            if(targetStorageServer != null && !string.IsNullOrEmpty(fileItem.DirectAccessPath))
            {
                await targetStorageServer.PostAsync(fileItem.DirectAccessPath, data);
                // FileSize follows the stream length only when an upload actually happened.
                fileItem.FileSize = data.Length;
            }
        }

        await DbCentre.FileItems.ReplaceAsync(fileItem);
        return fileItem;
    }

    private Rest GetStorageServer(StorageType storageType)
    {
        Rest targetStorageServer;
        switch (storageType)
        {
            case StorageType.Default:
            case StorageType.ProductStorage:
            case StorageType.PriceAttachment:
            case StorageType.PromotionAttachment:
            case StorageType.BizDataStorage:
                targetStorageServer = OeCore.BizDataStorage;
                break;
            case StorageType.ProductImageStorage:
                targetStorageServer = OeCore.ProductImageStorage;
                break;
            case StorageType.SiteDataStorage:
            case StorageType.SiteRequestTraceStorage:
            case StorageType.SiteSessionStorage:
                targetStorageServer = OeCore.SiteDataStorage;
                break;
            // Any other storage type yields null, which makes create and update skip the upload.
            default:
                targetStorageServer = null;
                break;
        }

        return targetStorageServer;
    }
}
