namespace TorroZo.Common.Websites;

/// <summary>A merchant's website, looked up by its domain name (Websites/SiteRepository).</summary>
public class Website : BaseEntity
{
}
