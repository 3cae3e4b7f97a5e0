namespace TorroZo.Common.Websites;

/// <summary>A merchant's website, looked up by its lower-case domain name (Websites/SiteRepository).</summary>
public class Website : BaseEntity
{
    public string DefaultDomainName { get; set; } = "";
}
