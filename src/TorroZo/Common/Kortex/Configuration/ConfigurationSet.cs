namespace TorroZo.Common.Kortex.Configuration;

/// <summary>A named set of configuration entries for an environment, application and scope.</summary>
public class ConfigurationSet : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string Application { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
    public List<ConfigurationEntry> Entries { get; set; } = [];

    /// <summary>The newest 100 changes.</summary>
    public List<ConfigurationChangeLog> ChangeHistory { get; set; } = [];

    public EntityStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>An entry of a set; entries nest through Children, each linked to its parent by ParentId.</summary>
public class ConfigurationEntry : BaseEntity
{
    public DbObjectId? ParentId { get; set; }
    public List<ConfigurationEntry> Children { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One change recorded on a set.</summary>
public class ConfigurationChangeLog
{
    public DateTime Timestamp { get; set; }
}
