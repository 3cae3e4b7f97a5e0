namespace TorroZo.Common.Websites;

/// <summary>A route of a website (Websites/SiteRouteRepository).</summary>
public class Permalink : BaseEntity
{
}

public class PermalinkQuery : EntityQuery
{
}

public class PermalinkCollection : EntityCollection<Permalink>
{
}
