/*
 * Runs the repositories from the TorroZo.Data.Repositories.Kortex namespace itself over a per-test
 * _core. It checks CDN domain lookup, certificate listing and expiry, neuron configuration
 * versioning, and DNS zones and records. It also checks load-balancing target health, neuron
 * applications and proxy routing by path prefix. The DNS and load-balancing data here use
 * EntityStatus.Enabled, while the CDN, certificate and proxy data use Active.
 */
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex;

namespace TorroZo.Data.Repositories.Tests.Kortex;

/// <summary>The older-version repositories directly in src/Kortex.</summary>
public class FlatRepositoriesTests
{
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task CdnActiveConfigurationIsFoundByWholeDomainIgnoringCaseAndListedByPriority()
    {
        // CDN records are inserted straight into the DbCentre collection with explicit ids and
        // Active status. Only the repository's read queries are under test.
        var query = new DbCentre(_core).CdnConfigurations;
        await query.InsertOneAsync(new CdnConfiguration { Id = DbObjectId.NewId(), Domain = "cdn.example.com", Priority = 2, Status = EntityStatus.Active });
        await query.InsertOneAsync(new CdnConfiguration { Id = DbObjectId.NewId(), Domain = "a.example.com", Priority = 1, Status = EntityStatus.Active });
        var repository = new CdnRepository(_core);

        Assert.Equal("cdn.example.com", (await repository.GetByDomainAsync("CDN.Example.COM"))!.Domain);
        Assert.Null(await repository.GetByDomainAsync("example.com"));
        Assert.Equal(["a.example.com", "cdn.example.com"], (await repository.GetActiveConfigurationsAsync()).Select(c => c.Domain));
    }

    [Fact]
    public async Task CertificateActiveOnesAreListedFoundByCommonNameAndReportedExpiring()
    {
        var repository = new CertificateRepository(_core);
        // New sets only CommonName, ValidTo and Status, so the listing, lookup and expiry queries
        // here must work from those fields alone.
        Certificate New(string name, int days, EntityStatus status = EntityStatus.Active) =>
            new() { CommonName = name, ValidTo = DateTime.UtcNow.AddDays(days), Status = status };
        var due = await repository.SaveAsync(New("a.example.com", 10));
        await repository.SaveAsync(New("b.example.com", 60));
        // c is Inactive, so the active list counts two certificates and the name lookup returns
        // null for c.
        await repository.SaveAsync(New("c.example.com", 5, EntityStatus.Inactive));

        Assert.Equal(2, (await repository.GetActiveCertificatesAsync()).Count);
        Assert.Equal(due.Id, (await repository.GetCertificateByCommonNameAsync("a.example.com"))!.Id);
        Assert.Null(await repository.GetCertificateByCommonNameAsync("c.example.com"));
        Assert.Equal(due.Id, (await repository.GetExpiringCertificatesAsync(DateTime.UtcNow.AddDays(30))).Single().Id);

        // Saving the same object again with Inactive status must update it in place, which drops
        // it from the expiring list.
        due.Status = EntityStatus.Inactive;
        await repository.SaveAsync(due);
        Assert.Empty(await repository.GetExpiringCertificatesAsync(DateTime.UtcNow.AddDays(30)));
    }

    [Fact]
    public async Task NeuronConfigurationIsVersionedOnSaveAndDeactivated()
    {
        var repository = new ConfigurationManagementRepository(_core);
        // Save assigns the Version. prod and dev for the same neuron are stored as two separate
        // configurations.
        var saved = await repository.SaveConfigurationAsync(new NeuronConfiguration { NeuronId = "billing", Environment = "prod", IsActive = true });
        await repository.SaveConfigurationAsync(new NeuronConfiguration { NeuronId = "billing", Environment = "dev", IsActive = true });

        Assert.Equal(saved.Version, await repository.GetLatestVersionAsync("billing", "prod"));
        Assert.Equal(2, (await repository.GetConfigurationsByNeuronAsync("billing")).Count);
        Assert.Single(await repository.GetConfigurationsByEnvironmentAsync("prod"));
        // Once deactivated, the latest version for billing in prod reads as an empty string, not
        // null.
        Assert.True(await repository.DeactivateConfigurationAsync("billing", "prod"));
        Assert.Equal(string.Empty, await repository.GetLatestVersionAsync("billing", "prod"));
    }

    [Fact]
    public async Task DnsEnabledZoneIsFoundByNameAndListsItsRecordsInOrder()
    {
        var repository = new DnsRepository(_core);
        var zone = await repository.SaveZoneAsync(new Zone { Name = "example.com", Status = EntityStatus.Enabled });
        DnsRecord New(string name, DnsRecordType type) => new() { ZoneId = zone.Id.ToString(), Name = name, Type = type, Status = EntityStatus.Enabled };
        var www = await repository.SaveRecordAsync(New("www", DnsRecordType.CNAME));
        await repository.SaveRecordAsync(New("www", DnsRecordType.A));
        await repository.SaveRecordAsync(New("mail", DnsRecordType.MX));

        Assert.Equal(zone.Id, (await repository.GetZoneByNameAsync("Example.COM")).Id);
        // Records come back sorted by name and then type.
        Assert.Equal([("mail", DnsRecordType.MX), ("www", DnsRecordType.A), ("www", DnsRecordType.CNAME)],
            (await repository.GetZoneRecordsAsync(zone.Id)).Select(r => (r.Name, r.Type)));
        Assert.Equal(www.Id, (await repository.GetRecordsAsync(zone.Id, "WWW", DnsRecordType.CNAME)).Single().Id);

        await repository.DeleteRecordAsync(www.Id);
        await repository.DeleteZoneAsync(zone.Id);
        Assert.Empty(await repository.GetRecordsAsync(zone.Id, "www", DnsRecordType.CNAME));
        // Deleting the only zone leaves the active-zone list empty.
        Assert.Empty(await repository.GetActiveZonesAsync());
    }

    [Fact]
    public async Task LoadBalancingTargetHealthIsRecordedOnTheEnabledConfiguration()
    {
        var repository = new LoadBalancingRepository(_core);
        var zoneId = DbObjectId.NewId();
        var target = new LoadBalancingTarget { Id = DbObjectId.NewId(), Host = "10.0.0.1", Port = 80 };
        // Only the first target gets an explicit Id. The second is found later by host and port
        // through a health-check result.
        await repository.SaveAsync(new LoadBalancingConfiguration { ZoneId = zoneId, Status = EntityStatus.Enabled, Targets = [target, new() { Host = "10.0.0.2", Port = 80 }] });

        // Update by target id: status Healthy with 42 as the average response time.
        await repository.UpdateTargetHealthAsync(target.Id, HealthStatus.Healthy, 42);
        // Update from a result: 12.9 ms is read back as 12, so the fraction is dropped rather than
        // rounded. The ConnectionCount metadata entry becomes CurrentConnections 7.
        await repository.UpdateTargetHealthAsync(new HealthCheckResult
        {
            Endpoint = new() { Host = "10.0.0.2", Port = 80 }, Status = HealthStatus.Unhealthy, ResponseTimeMs = 12.9, Metadata = new() { ["ConnectionCount"] = 7 }
        });
        var targets = (await repository.GetByZoneIdAsync(zoneId)).Targets;
        Assert.Equal((HealthStatus.Healthy, 42), (targets[0].HealthStatus, targets[0].ResponseTime.AverageMs));
        Assert.Equal((HealthStatus.Unhealthy, 12, 7), (targets[1].HealthStatus, targets[1].ResponseTime.AverageMs, targets[1].CurrentConnections));
    }

    [Fact]
    public async Task NeuronActiveApplicationIsFoundByClientAndStampedOnAccess()
    {
        var repository = new NeuronApplicationRepository(_core);
        await repository.SaveNeuronAsync(new NeuronApplication { NeuronId = "billing", ClientId = "c1", IsActive = true });
        // old is saved without setting IsActive, so the client lookup for c2 returns null and only
        // billing counts as active.
        await repository.SaveNeuronAsync(new NeuronApplication { NeuronId = "old", ClientId = "c2" });

        Assert.Equal("billing", (await repository.GetNeuronByClientIdAsync("c1"))!.NeuronId);
        Assert.Null(await repository.GetNeuronByClientIdAsync("c2"));
        Assert.Single(await repository.GetAllActiveNeuronsAsync());
        // Access stamping sets LastAccessed on the stored application, which is then read back by
        // neuron id.
        await repository.UpdateLastAccessedAsync("billing");
        Assert.NotNull((await repository.GetNeuronAsync("billing")).LastAccessed);
    }

    [Fact]
    public async Task ProxyActiveConfigurationIsFoundByDomainAndFirstRulePathPrefix()
    {
        var repository = new ProxyRepository(_core);
        // Both configurations share the domain and differ only in the PathPattern of their single
        // routing rule.
        ProxyConfiguration New(string prefix) => new() { Domain = "example.com", Status = EntityStatus.Active, RoutingRules = [new() { PathPattern = prefix }] };
        var api = await repository.CreateAsync(New("/api"));
        var web = await repository.CreateAsync(New("/web"));

        // /web/a starts with /web, so the web configuration is chosen. /admin starts with neither
        // prefix and yields null.
        Assert.Equal(web.Id, (await repository.GetByDomainAndPathAsync("example.com", "/web/a")).Id);
        Assert.Null(await repository.GetByDomainAndPathAsync("example.com", "/admin"));
        // After deleting api, a path under /api finds nothing and only web stays in the active
        // list.
        await repository.DeleteAsync(api.Id);
        Assert.Null(await repository.GetByDomainAndPathAsync("example.com", "/api/users"));
        Assert.Single(await repository.GetActiveConfigurationsAsync());
    }
}
