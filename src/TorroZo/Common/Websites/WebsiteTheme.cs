namespace TorroZo.Common.Websites;

/// <summary>A website theme; only enabled themes are served.</summary>
public class WebsiteTheme : BaseEntity
{
    public EntityStatus Status { get; set; }
}
