// Biz/Products/PriceRepository imports this namespace and uses nothing from it; the declaration lets that import resolve.
namespace TorroZo.Restme.MongoDb.CoreLibs;
