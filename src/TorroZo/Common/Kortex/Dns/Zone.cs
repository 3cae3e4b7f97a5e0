/*
 * Holds a zone's name, its EntityStatus life-cycle state and its creation and update times.
 */
namespace TorroZo.Common.Kortex.Dns;

/// <summary>A DNS zone, e.g. example.com.</summary>
public class Zone : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public EntityStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
