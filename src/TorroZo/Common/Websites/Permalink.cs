namespace TorroZo.Common.Websites;

/// <summary>A route of a website (Websites/SiteRouteRepository): a URL expression, optionally pointing at a product.</summary>
public class Permalink : BaseEntity
{
    public DbObjectId SiteId { get; set; }
    public string UrlExpression { get; set; } = "";
    public DbObjectId? ProductId { get; set; }
}

public class PermalinkQuery : EntityQuery
{
    public DbObjectId SiteId { get; set; }
    public string? UrlExpression { get; set; }
    public DbObjectId? ProductId { get; set; }
}

public class PermalinkCollection : EntityCollection<Permalink>
{
}
