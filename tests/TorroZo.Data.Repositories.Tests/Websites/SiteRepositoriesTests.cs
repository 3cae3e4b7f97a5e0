/*
 * Checks the Websites repositories against Website, SiteNavigation, WebsiteTheme, SiteContent and
 * Permalink documents seeded straight into their collections, with each test on its own database.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Websites;

namespace TorroZo.Data.Repositories.Tests.Websites;

public class SiteRepositoriesTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private DbCentre Db => new(_core);

    [Fact]
    public async Task NavigationIsListedByItsThreeDisplayOrders()
    {
        var owner = DbObjectId.NewId();
        // Tuples are (DisplayOrder1, DisplayOrder2, DisplayOrder3, Purpose), inserted out of
        // order.
        var items = new[] { (2, 0, 0, "b"), (1, 2, 0, "a2"), (1, 1, 5, "a1y"), (1, 1, 3, "a1x") }
            .Select(o => new SiteNavigation { OwnerMerchantId = owner, DisplayOrder1 = o.Item1, DisplayOrder2 = o.Item2, DisplayOrder3 = o.Item3, Purpose = o.Item4 })
            .ToList();
        await Db.GetCollection<SiteNavigation>().InsertManyAsync([.. items, new SiteNavigation { OwnerMerchantId = DbObjectId.NewId(), Purpose = "theirs" }]);
        // The owner filter sits in FilterBy, not on the query itself.
        var query = new CategoryQuery { FilterBy = { DomainOwnerId = owner } };

        var navigation = await new SiteNavigationItemRepository(_core).GetSiteNavigationItemsAsync(query);
        // Ascending by DisplayOrder1, then 2, then 3: a1x (1,1,3), a1y (1,1,5), a2 (1,2,0), b
        // (2,0,0); "theirs" has another owner and is left out.
        Assert.Equal(["a1x", "a1y", "a2", "b"], navigation.Select(c => c.Purpose));
        Assert.Equal(items[3].Id, navigation[0].Id);
    }

    [Fact]
    public async Task NavigationNeedsADomainOwner()
    {
        var repository = new SiteNavigationItemRepository(_core);
        // A CategoryQuery without DomainOwnerId is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetSiteNavigationItemsAsync(new CategoryQuery()));
    }

    [Fact]
    public async Task OnlyEnabledThemesAreServed()
    {
        var enabled = new WebsiteTheme { Status = EntityStatus.Enabled };
        var disabled = new WebsiteTheme { Status = EntityStatus.Disabled };
        await Db.GetCollection<WebsiteTheme>().InsertManyAsync([enabled, disabled]);
        var repository = new WebsiteThemeRepository(_core);

        Assert.Equal(enabled.Id, (await repository.GetThemeAsync(enabled.Id)).Id);
        Assert.Null(await repository.GetThemeAsync(disabled.Id));
        // A disabled theme gives null, but an empty id throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetThemeAsync(DbObjectId.Empty));
    }

    [Fact]
    public async Task SiteIsFoundByItsDomainWhateverItsCaseAndPadding()
    {
        var shop = new Website { DefaultDomainName = "shop.example.com" };
        await Db.GetCollection<Website>().InsertManyAsync([shop, new Website { DefaultDomainName = "other.example.com" }]);

        // The padded, mixed-case domain still matches the lower-case stored name.
        Assert.Equal(shop.Id, (await new SiteRepository(_core).GetSiteByFqdnAsync(" Shop.Example.com ")).Id);
    }

    [Fact]
    public async Task ContentIsFoundByItsId()
    {
        var contents = new[] { new SiteContent(), new SiteContent() };
        await Db.GetCollection<SiteContent>().InsertManyAsync(contents);

        Assert.Equal(contents[1].Id, (await new SiteContentRepository(_core).GetSiteContentByIdAsync(contents[1].Id)).Id);
    }

    [Fact]
    public async Task ARouteIsFoundByUrlAndTheRoutesOfOneSiteAreListedNewestFirst()
    {
        var site = DbObjectId.NewId();
        // Two routes on the site and one /a on another site, so the lookup must match SiteId as
        // well as the URL.
        var routes = new[] { (site, "/a"), (site, "/b"), (DbObjectId.NewId(), "/a") }
            .Select(r => new Permalink { SiteId = r.Item1, UrlExpression = r.Item2 }).ToList();
        await Db.GetCollection<Permalink>().InsertManyAsync(routes);
        var repository = new SiteRouteRepository(_core);

        Assert.Equal(routes[0].Id, (await repository.GetSiteRouteAsync(new PermalinkQuery { SiteId = site, UrlExpression = "/a" })).Id);
        // Newest first: /b was inserted after /a.
        Assert.Equal(["/b", "/a"], (await repository.GetSiteRoutesAsync(new PermalinkQuery { SiteId = site })).Select(r => r.UrlExpression));
    }
}
