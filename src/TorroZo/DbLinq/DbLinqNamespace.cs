namespace DbLinq;

/// <summary>
/// Keeps the namespace DbLinq, which Biz/Search/SearchRepository.cs imports but uses nothing from
/// (a leftover of an earlier LINQ provider).
/// </summary>
internal static class DbLinqNamespace;
