// Brands/BrandRepository imports this namespace but uses no type from it; it only has to exist.
// Brands themselves are Tag<BrandData> (Biz/Products/BrandRepository).
namespace TorroZo.Common.Brands;
