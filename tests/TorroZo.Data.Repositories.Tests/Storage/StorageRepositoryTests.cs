/*
 * Checks FileItemRepository, which keeps file metadata in the database and the bytes in the
 * storage area chosen by StorageType and maps legacy long ids to file items. It also checks
 * ProductMediaRepository's filtered, paged listing. A storage server must be reachable: the one in
 * stubs/storage is started once per run unless TORROZO_STORAGE_URL is already set.
 */
using System.Text;
using TorroZo.Common.Old.Storage;
using TorroZo.Common.Products;
using TorroZo.Common.Storage;
using TorroZo.Data.Repositories.Storage;

namespace TorroZo.Data.Repositories.Tests.Storage;

public class StorageRepositoryTests
{
    /// <summary>The storage stand-in (stubs/storage) unless TORROZO_STORAGE_URL names a server.</summary>
    private static readonly Lazy<bool> StorageServer = new(() =>
    {
        // Runs once per process; the variable is set before the first OeCore is built, because
        // _core's initializer reads StorageServer.Value first.
        if (Environment.GetEnvironmentVariable("TORROZO_STORAGE_URL") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("TORROZO_STORAGE_URL", $"http://127.0.0.1:{StandIn.Start("storage", "STORAGE_PORT")}");
        return true;
    });

    private readonly OeCore _core = StorageServer.Value ? TestDatabase.NewCore() : null!;
    private static readonly DbObjectId Merchant = DbObjectId.NewId();

    private static MemoryStream Bytes(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// DirectAccessPath is "&lt;merchant&gt;/&lt;name&gt;"; the FileSize given here is replaced
    /// from the bytes on update, as the first test shows.
    /// </summary>
    private static FileItem File(string name, StorageType type) => new()
        { OwnerMerchantId = Merchant, Name = name, StorageType = type, FileSize = 1, DirectAccessPath = $"{Merchant}/{name}" };

    [Fact]
    public async Task FileItemsAreStoredWithTheirBytesAndReadBack()
    {
        var repository = new FileItemRepository(_core);
        var report = await repository.CreateFileItemAsync(File("report.pdf", StorageType.BizDataStorage), Bytes("%PDF-1"));
        var photo = await repository.CreateFileItemAsync(File("photo.jpg", StorageType.ProductImageStorage), Bytes("JPEG"));
        // The bytes land in the storage that matches each item's StorageType.
        Assert.Equal("%PDF-1", Encoding.UTF8.GetString((await _core.BizDataStorage.GetAsync(report.DirectAccessPath!))!));
        Assert.Equal("JPEG", Encoding.UTF8.GetString((await _core.ProductImageStorage.GetAsync(photo.DirectAccessPath!))!));

        Assert.Equal(EntityStatus.Active, (await repository.GetFileItemAsync(report.Id)).Status);
        Assert.Equal(photo.Id, (await repository.GetFileItemByPathAsync(Merchant, StorageType.ProductImageStorage, photo.DirectAccessPath!)).Id);
        // The path lookup also matches the storage type, so the photo's path under BizDataStorage
        // finds nothing.
        Assert.Null(await repository.GetFileItemByPathAsync(Merchant, StorageType.BizDataStorage, photo.DirectAccessPath!));

        var images = await repository.GetFileItemsAsync(new FileItemQuery { OwnerMerchantId = Merchant, StorageType = StorageType.ProductImageStorage });
        Assert.Equal(photo.Id, images.Single().Id);
        var all = await repository.GetFileItemsAsync(new FileItemQuery { OwnerMerchantId = Merchant });
        // The photo, created later, is listed first.
        Assert.Equal([photo.Id, report.Id], all.Select(f => f.Id));
        // With no owner the query returns nothing rather than every file.
        Assert.Empty(await repository.GetFileItemsAsync(new FileItemQuery()));

        var updated = await repository.UpdateFileItemAsync(report, Bytes("%PDF-1.7 longer"));
        // "%PDF-1.7 longer" is 15 UTF-8 bytes, so the update sets FileSize to 15 and stores it.
        Assert.Equal(15, updated.FileSize);
        Assert.Equal(15, (await repository.GetFileItemAsync(report.Id)).FileSize);
        Assert.Equal("%PDF-1.7 longer", Encoding.UTF8.GetString((await _core.BizDataStorage.GetAsync(report.DirectAccessPath!))!));
    }

    [Fact]
    public async Task InvalidFilesAreRefusedAndLegacyIdsMapToFileItems()
    {
        var repository = new FileItemRepository(_core);
        // An empty name or an empty stream makes creation return null.
        Assert.Null(await repository.CreateFileItemAsync(File("", StorageType.Default), Bytes("x")));
        Assert.Null(await repository.CreateFileItemAsync(File("empty.txt", StorageType.Default), Bytes("")));
        Assert.Null(await repository.GetFileItemAsync(DbObjectId.Empty));

        var id = DbObjectId.NewId();
        await new DbCentre(_core).LegacyFileItems.InsertOneAsync(new LegacyFileItem { Id = id, LegacyId = 42 });
        // Legacy id 42 maps through LegacyFileItems to the new id, and the long overload of
        // GetFileItemAsync resolves the same way; 0 and unmapped ids give null.
        Assert.Equal(id, await repository.GetFileItemIdAsync(42));
        Assert.Equal(id, (await repository.GetFileItemAsync(42L)).Id);
        Assert.Null(await repository.GetFileItemIdAsync(0));
        Assert.Null(await repository.GetFileItemIdAsync(43));
    }

    [Fact]
    public async Task ProductMediaAreListedByStatusAndProductNewestFileFirst()
    {
        var db = new DbCentre(_core);
        // Product 7 has files 1 and 3 active and 2 disabled; product 8 only tests the product
        // filter.
        foreach (var (file, status) in new[] { (1L, EntityStatus.Active), (3L, EntityStatus.Active), (2L, EntityStatus.Disabled) })
            await db.ProductMedia.InsertOneAsync(new ProductMedia { ProductId = 7, FileItemId = file, Status = status });
        await db.ProductMedia.InsertOneAsync(new ProductMedia { ProductId = 8, FileItemId = 4, Status = EntityStatus.Active });
        var repository = new ProductMediaRepository(_core);

        var active = await repository.GetProductMediaAsync(new ProductMediaQuery { ProductId = 7, PageSize = 10 });
        // By default only Active media, newest file first: FileItemId 3, then 1.
        Assert.Equal([3L, 1L], active.Select(m => m.FileItemId));
        var any = await repository.GetProductMediaAsync(new ProductMediaQuery
            { ProductId = 7, Statuses = [EntityStatus.Active, EntityStatus.Disabled], PageIndex = 1, PageSize = 2 });
        // With both statuses the order is 3, 2, 1; PageIndex counts from zero, so page 1 of size 2
        // holds only 1.
        Assert.Equal([1L], any.Select(m => m.FileItemId));
    }
}
