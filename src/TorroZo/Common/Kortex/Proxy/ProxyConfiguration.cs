using MongoDB.Bson.Serialization.Attributes;

namespace TorroZo.Common.Kortex.Proxy;

/// <summary>A proxy entry: the domain (and listen port) it serves and how requests are routed.</summary>
public class ProxyConfiguration : BaseEntity
{
    public string Domain { get; set; } = string.Empty;

    /// <summary>The zone id in its string form (queries compare it as a string).</summary>
    public string? ZoneId { get; set; }

    public ProxyType Type { get; set; }
    public int ListenPort { get; set; }

    /// <summary>Higher comes first in the ordered lists.</summary>
    public int Priority { get; set; }

    public List<RoutingRule> RoutingRules { get; set; } = [];
    public bool PendingUpdate { get; set; }

    /// <summary>Left out of the stored document while null, so a never-synced entry has no lastSyncedAt.</summary>
    [BsonIgnoreIfNull]
    public DateTime? LastSyncedAt { get; set; }

    public EntityStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One routing rule of a proxy entry; the first rule's PathPattern is matched as a path prefix.</summary>
public class RoutingRule
{
    public string PathPattern { get; set; } = string.Empty;
}

/// <summary>The kind of proxy (stored as an int).</summary>
public enum ProxyType
{
    Http = 1,
    Https = 2,
    Tcp = 3
}
