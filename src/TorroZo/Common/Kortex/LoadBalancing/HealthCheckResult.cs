namespace TorroZo.Common.Kortex.LoadBalancing;

/// <summary>The outcome of one health check against an endpoint (not stored).</summary>
public class HealthCheckResult
{
    public HealthCheckEndpoint Endpoint { get; set; } = new();
    public HealthStatus Status { get; set; }
    public double ResponseTimeMs { get; set; }
    public DateTime CheckedAt { get; set; }

    /// <summary>Extra measures; "ConnectionCount" sets the target's CurrentConnections.</summary>
    public Dictionary<string, object> Metadata { get; set; } = [];
}

public class HealthCheckEndpoint
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
}
