/*
 * Tests the load-balancing repository: lookup by domain and by zone, and recording health per
 * target. Health can be recorded either by target id or from a health-check result matched by host
 * and port. A delete removes the configuration from the active list but leaves it readable by zone
 * with status Deleted.
 */
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;

namespace TorroZo.Data.Repositories.Tests.Kortex;

public class LoadBalancingRepositoryTests
{
    private readonly LoadBalancingRepository _repository = new(TestDatabase.NewCore());

    [Fact]
    public async Task ConfigurationIsFoundByDomainAndZoneAndRecordsTargetHealth()
    {
        var zoneId = DbObjectId.NewId();
        var target = new LoadBalancingTarget { Id = DbObjectId.NewId(), Host = "10.0.0.1", Port = 80 };
        var other = new LoadBalancingTarget { Id = DbObjectId.NewId(), Host = "10.0.0.2", Port = 80 };
        var config = await _repository.SaveAsync(new LoadBalancingConfiguration
        {
            ZoneId = zoneId, Domain = "app.example.com", Status = EntityStatus.Active, Targets = [target, other]
        });

        Assert.Equal(config.Id, (await _repository.GetByDomainAsync("app.example.com"))!.Id);
        // The same domain with a capital A yields null, so domain lookup here is case-sensitive.
        Assert.Null(await _repository.GetByDomainAsync("App.example.com"));
        Assert.Equal(config.Id, (await _repository.GetByZoneIdAsync(zoneId))!.Id);

        await _repository.UpdateTargetHealthAsync(target.Id, HealthStatus.Healthy, 42);
        // The result is matched to the second target by host and port. 12.9 ms is read back as 12,
        // and the long 7 under ConnectionCount becomes CurrentConnections.
        await _repository.UpdateTargetHealthAsync(new HealthCheckResult
        {
            Endpoint = new HealthCheckEndpoint { Host = "10.0.0.2", Port = 80 }, Status = HealthStatus.Unhealthy,
            ResponseTimeMs = 12.9, CheckedAt = DateTime.UtcNow, Metadata = new() { ["ConnectionCount"] = 7L }
        });
        // Targets keep their saved order, so index 0 is target and index 1 is other.
        var targets = (await _repository.GetByIdAsync(config.Id))!.Targets;
        Assert.Equal((HealthStatus.Healthy, 42), (targets[0].HealthStatus, targets[0].ResponseTime.AverageMs));
        Assert.Equal((HealthStatus.Unhealthy, 12, 7), (targets[1].HealthStatus, targets[1].ResponseTime.AverageMs, targets[1].CurrentConnections));

        // Deleting empties the active list, yet the zone lookup still returns the configuration
        // with status Deleted.
        await _repository.DeleteAsync(config.Id);
        Assert.Empty(await _repository.GetActiveConfigurationsAsync());
        Assert.Equal(EntityStatus.Deleted, (await _repository.GetByZoneIdAsync(zoneId))!.Status);
    }
}
