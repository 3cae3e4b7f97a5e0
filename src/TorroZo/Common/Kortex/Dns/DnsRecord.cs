namespace TorroZo.Common.Kortex.Dns;

/// <summary>A record of a zone.</summary>
public class DnsRecord : BaseEntity
{
    /// <summary>The zone id in its string form (queries compare it as a string).</summary>
    public string ZoneId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
    public DnsRecordType Type { get; set; }
    public EntityStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Record types, valued as their DNS type codes (stored as an int).</summary>
public enum DnsRecordType
{
    A = 1,
    NS = 2,
    CNAME = 5,
    MX = 15,
    TXT = 16,
    AAAA = 28
}
