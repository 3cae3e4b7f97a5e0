namespace TorroZo.Common.Kortex.LoadBalancing;

/// <summary>How a domain's traffic is spread over its targets.</summary>
public class LoadBalancingConfiguration : BaseEntity
{
    public DbObjectId ZoneId { get; set; }
    public string Domain { get; set; } = string.Empty;
    public List<LoadBalancingTarget> Targets { get; set; } = [];
    public EntityStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A back-end server of a configuration, with its last health check.</summary>
public class LoadBalancingTarget : BaseEntity
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public HealthStatus HealthStatus { get; set; }
    public ResponseTimeStats ResponseTime { get; set; } = new();
    public DateTime? LastHealthCheck { get; set; }
    public int CurrentConnections { get; set; }
}

public class ResponseTimeStats
{
    public int AverageMs { get; set; }
}

public enum HealthStatus
{
    Unknown = 0,
    Healthy = 1,
    Degraded = 2,
    Unhealthy = 3
}
