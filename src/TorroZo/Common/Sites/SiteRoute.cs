namespace TorroZo.Common.Sites;

/// <summary>A route of an old-catalogue site: a URL expression, optionally pointing at a product.</summary>
public class SiteRoute : BaseEntity
{
    public long SiteId { get; set; }
    public string UrlExpression { get; set; } = "";
    public long ProductId { get; set; }
}

public class SiteRouteQuery : EntityQuery
{
    public long SiteId { get; set; }
    public string? UrlExpression { get; set; }
    public long ProductId { get; set; }
}

public class SiteRouteCollection : EntityCollection<SiteRoute>
{
}
