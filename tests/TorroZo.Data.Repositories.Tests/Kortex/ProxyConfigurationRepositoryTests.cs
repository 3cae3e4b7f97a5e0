/*
 * Tests proxy configuration queries by domain, zone, type and port, the order they return in, and
 * delete behaviour. The helper saves every configuration as Active, so each query's filtering
 * rests only on the fields it varies.
 */
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Data.Repositories.Kortex.Proxy;

namespace TorroZo.Data.Repositories.Tests.Kortex;

public class ProxyConfigurationRepositoryTests
{
    private readonly ProxyConfigurationRepository _repository = new(TestDatabase.NewCore());

    /// <summary>
    /// zoneId is optional and stored as a string. The TCP configuration is saved without one.
    /// </summary>
    private Task<ProxyConfiguration> SaveAsync(string domain, int priority, ProxyType type, int port, string? zoneId = null) =>
        _repository.SaveAsync(new ProxyConfiguration
        {
            Domain = domain, Priority = priority, Type = type, ListenPort = port, ZoneId = zoneId, Status = EntityStatus.Active
        });

    [Fact]
    public async Task ActiveConfigurationsAreFoundByDomainZoneTypeAndPortInPriorityOrder()
    {
        var zoneId = DbObjectId.NewId();
        var api = await SaveAsync("api.example.com", 1, ProxyType.Https, 443, zoneId.ToString());
        await SaveAsync("www.example.com", 5, ProxyType.Https, 443, zoneId.ToString());
        var tcp = await SaveAsync("db.example.com", 5, ProxyType.Tcp, 5432);

        Assert.Equal(api.Id, (await _repository.GetConfigurationByDomainAsync("API.example.com"))!.Id);
        // example.com is only a suffix of the stored domains and must not match any of them.
        Assert.Null(await _repository.GetConfigurationByDomainAsync("example.com"));
        Assert.Equal(["db.example.com", "www.example.com", "api.example.com"], (await _repository.GetActiveConfigurationsAsync()).Select(c => c.Domain));
        // The zone query takes the DbObjectId while the stored zone id is its string form. It
        // returns www and api but not db, which has no zone.
        Assert.Equal(["www.example.com", "api.example.com"], (await _repository.GetZoneConfigurationsAsync(zoneId)).Select(c => c.Domain));
        // Two configurations listen on 443; the TCP one is on 5432.
        Assert.Equal(2, (await _repository.GetConfigurationsByPortAsync(443)).Count);
        Assert.Equal(tcp.Id, (await _repository.GetConfigurationsByTypeAsync(ProxyType.Tcp)).Single().Id);

        // After the delete, the type query is empty, but GetAllAsync still counts all three
        // configurations.
        await _repository.DeleteConfigurationAsync(tcp.Id);
        Assert.Empty(await _repository.GetConfigurationsByTypeAsync(ProxyType.Tcp));
        Assert.Equal(3, (await _repository.GetAllAsync()).Count);
    }
}
