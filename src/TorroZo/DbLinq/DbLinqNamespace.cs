// Biz/Search/SearchRepository imports this namespace but uses no type from it; it only has to exist.
namespace DbLinq;
