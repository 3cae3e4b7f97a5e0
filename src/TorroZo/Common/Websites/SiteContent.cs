namespace TorroZo.Common.Websites;

/// <summary>A piece of a website's content (Websites/SiteContentRepository).</summary>
public class SiteContent : BaseEntity
{
}
