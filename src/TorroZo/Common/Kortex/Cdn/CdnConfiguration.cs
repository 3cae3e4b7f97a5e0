namespace TorroZo.Common.Kortex.Cdn;

/// <summary>Content-delivery settings for one domain.</summary>
public class CdnConfiguration : BaseEntity
{
    public string Domain { get; set; } = string.Empty;

    /// <summary>Lower comes first in the ordered lists.</summary>
    public int Priority { get; set; }

    public EntityStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
