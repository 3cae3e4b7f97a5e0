// Brands/BrandRepository (old version) imports this namespace but uses no type from it; it only has
// to exist. The main version's brands are Tag<BrandData> (Biz/Products/BrandRepository).
namespace TorroZo.Common.Brands;
