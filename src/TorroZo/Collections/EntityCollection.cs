namespace TorroZo.Collections;

/// <summary>
/// Base of the entity collections: a list with the total number of matching records, which
/// FetchAsync fills when a count is asked for.
/// </summary>
public class EntityCollection<T> : List<T>
{
    public int TotalRecordsCount { get; set; }
}

/// <summary>Base of the query objects: paging (PageIndex is zero-based) and a sort string.</summary>
public class EntityQuery
{
    public int PageIndex { get; set; }
    public int PageSize { get; set; } = 20;
    public string? Sort { get; set; }
    public bool? ExpectTotalCount { get; set; }
}
