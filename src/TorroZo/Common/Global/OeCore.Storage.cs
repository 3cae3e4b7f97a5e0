using TorroZo.Restme;

namespace TorroZo.Common.Global;

/// <summary>
/// The storage servers files are kept on: one server (TORROZO_STORAGE_URL, default
/// http://127.0.0.1:9400) with an area per kind of data.
/// </summary>
public partial class OeCore
{
    private Rest? _bizDataStorage, _productImageStorage, _siteDataStorage;

    public string StorageUrl { get; } = Setting("TORROZO_STORAGE_URL") ?? "http://127.0.0.1:9400";

    public Rest BizDataStorage => _bizDataStorage ??= new Rest(StorageUrl + "/biz-data");
    public Rest ProductImageStorage => _productImageStorage ??= new Rest(StorageUrl + "/product-images");
    public Rest SiteDataStorage => _siteDataStorage ??= new Rest(StorageUrl + "/site-data");
}
