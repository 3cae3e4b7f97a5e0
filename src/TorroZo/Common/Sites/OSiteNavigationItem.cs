namespace TorroZo.Common.Sites;

/// <summary>A navigation item of an old-catalogue site; EntityId holds the site's id.</summary>
public class OSiteNavigationItem : BaseEntity
{
    public EntityStatus Status { get; set; }
    public long EntityId { get; set; }
    public long LanguageId { get; set; }
    public int SortOrder { get; set; }
}

public class OSiteNavigationItemQuery : EntityQuery
{
    public EntityStatus? Status { get; set; }
    public long SiteId { get; set; }
    public long LanguageId { get; set; }
}

public class OSiteNavigationItemCollection : EntityCollection<OSiteNavigationItem>
{
}
