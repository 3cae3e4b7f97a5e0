/*
 * Checks the site, content, route and navigation-item repositories by seeding collections through
 * a DbCentre and reading them back through a repository on the same OeCore. xUnit builds a new
 * class instance per test, so each test has its own database from TestDatabase.NewCore and sees
 * only what it inserted.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Repositories.Sites;

namespace TorroZo.Data.Repositories.Tests.Sites;

public class SiteRepositoriesTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    /// <summary>
    /// A new DbCentre on each access, but always over _core, so seeding and the repository under
    /// test share one database.
    /// </summary>
    private DbCentre Db => new(_core);

    [Fact]
    public async Task SiteIsFoundByItsDomainWhateverItsCaseAndPadding()
    {
        await Db.GetCollection<Site>().InsertManyAsync([new Site { DefaultDomainName = "shop.example.com" }, new Site { DefaultDomainName = "other.example.com" }]);
        var repository = new SiteRepository(_core);

        // The stored name is lower case with no padding, so the lookup must trim and ignore case
        // for "  Shop.EXAMPLE.com " to match.
        Assert.Equal("shop.example.com", (await repository.GetSiteByFqdnAsync("  Shop.EXAMPLE.com ")).DefaultDomainName);
        Assert.Null(await repository.GetSiteByFqdnAsync("none.example.com"));
        // A null domain is refused with ArgumentNullException, while an unknown one only yields
        // null.
        await Assert.ThrowsAsync<ArgumentNullException>(() => repository.GetSiteByFqdnAsync(null));
    }

    [Fact]
    public async Task ContentIsFoundByItsLongId()
    {
        await Db.GetCollection<SiteContent>().InsertManyAsync([new SiteContent { Id = 7 }, new SiteContent { Id = 8 }]);
        var repository = new SiteContentRepository(_core);

        Assert.Equal(8, (await repository.GetSiteContentByIdAsync(8)).Id);
        Assert.Null(await repository.GetSiteContentByIdAsync(9));
        // An unknown id such as 9 gives null, but id 0 throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetSiteContentByIdAsync(0));
    }

    [Fact]
    public async Task RoutesAreFoundByUrlAndListedPerSiteSortedAndPaged()
    {
        // Tuples are (SiteId, UrlExpression, ProductId); on site 1 only /b lacks product 10.
        var routes = new[] { (1L, "/a", 10L), (1L, "/b", 0L), (1L, "/c", 10L), (2L, "/a", 10L) }
            .Select(r => new SiteRoute { SiteId = r.Item1, UrlExpression = r.Item2, ProductId = r.Item3 }).ToList();
        // Inserted one at a time in this order, so /c is the newest route of site 1.
        foreach (var route in routes)
            await Db.SiteRoutes.InsertOneAsync(route);
        var repository = new SiteRouteRepository(_core);

        Assert.Equal(routes[3].Id, (await repository.GetSiteRouteAsync(new SiteRouteQuery { SiteId = 2, UrlExpression = "/a" })).Id);
        Assert.Null(await repository.GetSiteRouteAsync(new SiteRouteQuery { SiteId = 2 }));
        var newestFirst = await repository.GetSiteRoutesAsync(new SiteRouteQuery { SiteId = 1, PageSize = 2 });
        // Without Sort the order is newest first, /c, /b, /a, and PageSize 2 keeps the first two.
        Assert.Equal(["/c", "/b"], newestFirst.Select(r => r.UrlExpression));
        var productRoutes = await repository.GetSiteRoutesAsync(new SiteRouteQuery { SiteId = 1, ProductId = 10, Sort = "urlExpression desc" });
        Assert.Equal(["/c", "/a"], productRoutes.Select(r => r.UrlExpression));
        var page = await repository.GetSiteRoutesAsync(new SiteRouteQuery { SiteId = 1, Sort = "UrlExpression asc", PageIndex = 1, PageSize = 2 });
        // PageIndex counts from zero: /a, /b, /c in pages of two leaves only /c on page 1.
        Assert.Equal(["/c"], page.Select(r => r.UrlExpression));
    }

    [Fact]
    public async Task NavigationItemsOfASiteAreActiveByDefaultAndInSortOrder()
    {
        // Tuples are (Status, EntityId, LanguageId, SortOrder); SiteId 1 is matched against
        // EntityId, so item 4 is left out, and item 5 is left out by its language.
        var items = new[] { (EntityStatus.Active, 1L, 1L, 2), (EntityStatus.Active, 1L, 1L, 1), (EntityStatus.Active, 1L, 1L, 1),
                (EntityStatus.Inactive, 1L, 1L, 0), (EntityStatus.Active, 2L, 1L, 0), (EntityStatus.Active, 1L, 2L, 0) }
            .Select(i => new OSiteNavigationItem { Status = i.Item1, EntityId = i.Item2, LanguageId = i.Item3, SortOrder = i.Item4 }).ToList();
        foreach (var item in items)
            await Db.SiteNavigationItems.InsertOneAsync(item);
        var repository = new SiteNavigationItemRepository(_core);

        var active = await repository.GetSiteNavigationItemsAsync(new OSiteNavigationItemQuery { SiteId = 1, LanguageId = 1, PageSize = 10 });
        // Ascending SortOrder, with the tie between items 1 and 2 broken newest first.
        Assert.Equal([items[2].Id, items[1].Id, items[0].Id], active.Select(i => i.Id));
        var inactive = await repository.GetSiteNavigationItemsAsync(new OSiteNavigationItemQuery { Status = EntityStatus.Inactive, PageSize = 10 });
        Assert.Equal([items[3].Id], inactive.Select(i => i.Id));
        // With no Status only active items count: five of the six.
        Assert.Equal(5, (await repository.GetSiteNavigationItemsAsync(new OSiteNavigationItemQuery { PageSize = 10 })).Count);
    }
}
