using TorroZo.Common.Directory;
using TorroZo.Common.EntityAbstractions;

namespace TorroZo.Common.Websites;

/// <summary>The data a site navigation category carries (Category&lt;SiteNavigationData&gt;).</summary>
public class SiteNavigationData : CategoryData
{
}

/// <summary>
/// A stored navigation item: a Category&lt;SiteNavigationData&gt; (HierarchyArray storing) with the
/// display order of each of its three levels.
/// </summary>
public class SiteNavigation : Category<SiteNavigationData>
{
    public int DisplayOrder1 { get; set; }
    public int DisplayOrder2 { get; set; }
    public int DisplayOrder3 { get; set; }
}
