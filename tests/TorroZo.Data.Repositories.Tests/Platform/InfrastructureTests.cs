/*
 * Tests ProxyRepository's matching by domain and path prefix, its detection of configurations that
 * need syncing, and its delete, which disables a configuration. It also tests SecurityRepository's
 * IP blocks: blocks without expiry and with a past or future expiry, unblocking that keeps an
 * audit stamp, cleanup of expired rules, and listing active security rules.
 */
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Core.Infrastructure;

namespace TorroZo.Data.Repositories.Tests.Platform;

public class InfrastructureTests
{
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task ProxyConfigurationsAreMatchedByDomainAndPathUntilDeleted()
    {
        var proxies = new ProxyRepository(_core);
        var api = await proxies.CreateAsync(new ProxyConfiguration
        {
            Domain = "shop.example", Status = EntityStatus.Active, RoutingRules = [new RoutingRule { PathPattern = "/api" }]
        });
        var synced = await proxies.CreateAsync(new ProxyConfiguration
        {
            Domain = "other.example", Status = EntityStatus.Active, LastSyncedAt = DateTime.UtcNow
        });

        // "/api/orders" starts with the routing rule's "/api" pattern, so the first configuration
        // matches.
        Assert.Equal(api.Id, (await proxies.GetByDomainAndPathAsync("shop.example", "/api/orders"))!.Id);
        // The domain matches but no rule covers "/admin", so the result is null.
        Assert.Null(await proxies.GetByDomainAndPathAsync("shop.example", "/admin"));
        Assert.Equal(2, (await proxies.GetActiveConfigurationsAsync()).Count);
        // Never synced is pending; synced a moment ago is not, unless flagged.
        Assert.Equal([api.Id], (await proxies.GetPendingUpdatesAsync()).Select(p => p.Id));
        // Setting PendingUpdate and saving puts the recently synced configuration back in the
        // pending list, so there are two.
        synced.PendingUpdate = true;
        await proxies.UpdateAsync(synced);
        Assert.Equal(2, (await proxies.GetPendingUpdatesAsync()).Count());

        // DeleteAsync does not remove the record: it can still be read with status Disabled, and
        // it drops out of the active list.
        await proxies.DeleteAsync(api.Id);
        Assert.Equal(EntityStatus.Disabled, (await proxies.GetByIdAsync(api.Id))!.Status);
        Assert.Equal([synced.Id], (await proxies.GetActiveConfigurationsAsync()).Select(p => p.Id));
    }

    [Fact]
    public async Task IpBlocksHoldUntilUnblockedOrExpired()
    {
        var security = new SecurityRepository(_core);
        await security.BlockIpAddressAsync("10.0.0.1", "abuse");
        await security.BlockIpAddressAsync("10.0.0.2", "scan", TimeSpan.FromHours(1));
        await security.BlockIpAddressAsync("10.0.0.3", "scan", TimeSpan.FromHours(-1));

        Assert.True(await security.IsIpBlockedAsync("10.0.0.1"));
        Assert.True(await security.IsIpBlockedAsync("10.0.0.2"));
        Assert.False(await security.IsIpBlockedAsync("10.0.0.3"));
        // The order of blocked addresses is not fixed, so they are sorted before comparing.
        Assert.Equal(["10.0.0.1", "10.0.0.2"], (await security.GetBlockedIpAddressesAsync()).Order());

        await security.UnblockIpAddressAsync("10.0.0.1");
        Assert.False(await security.IsIpBlockedAsync("10.0.0.1"));
        // Unblocking keeps the rule and stamps UnblockedAt.
        Assert.NotNull(Assert.Single(await security.GetBlockRulesAsync("10.0.0.1")).UnblockedAt);

        // Cleanup marks only the expired rule Deleted; the block still in its hour stays Active.
        await security.CleanupExpiredBlockRulesAsync();
        Assert.Equal(EntityStatus.Deleted, Assert.Single(await security.GetBlockRulesAsync("10.0.0.3")).Status);
        Assert.Equal(EntityStatus.Active, Assert.Single(await security.GetBlockRulesAsync("10.0.0.2")).Status);

        // The rules are inserted directly; only the Active one is returned by
        // GetSecurityRulesAsync.
        await new DbCentre(_core).GetCollection<SecurityRule>().InsertManyAsync(
            [new SecurityRule { Status = EntityStatus.Active }, new SecurityRule { Status = EntityStatus.Disabled }]);
        Assert.Single(await security.GetSecurityRulesAsync());
    }
}
