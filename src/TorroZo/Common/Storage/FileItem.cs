namespace TorroZo.Common.Storage;

/// <summary>
/// A stored file: its record here, its bytes on the storage server its StorageType maps to, under
/// DirectAccessPath.
/// </summary>
public class FileItem : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public StorageType StorageType { get; set; }
    public EntityStatus Status { get; set; }
    public string Name { get; set; } = "";
    public string? DirectAccessPath { get; set; }
    public long FileSize { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastTimeModifiedUtc { get; set; }
}

public class FileItemQuery : EntityQuery
{
    public DbObjectId? OwnerMerchantId { get; set; }
    public StorageType? StorageType { get; set; }
}

public class FileItemCollection : EntityCollection<FileItem>
{
}

/// <summary>What a file is for, which picks the storage server that holds its bytes.</summary>
public enum StorageType
{
    Default = 0,
    ProductStorage = 1,
    PriceAttachment = 2,
    PromotionAttachment = 3,
    BizDataStorage = 4,
    ProductImageStorage = 5,
    SiteDataStorage = 6,
    SiteRequestTraceStorage = 7,
    SiteSessionStorage = 8
}
