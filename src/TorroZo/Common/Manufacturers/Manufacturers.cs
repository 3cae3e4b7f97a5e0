// Manufacturers/ManufacturerRepository imports this namespace but uses no type from it; it only has
// to exist.
namespace TorroZo.Common.Manufacturers;
