namespace TorroZo.Common.Websites;

/// <summary>
/// A piece of a website's content (Websites/SiteContentRepository), found by its id. Stored apart
/// from the old catalogue's Sites.SiteContent, whose ids are longs.
/// </summary>
[DbCollection("websitecontent")]
public class SiteContent : BaseEntity
{
}
