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
        var items = new[] { (2, 0, 0, "b"), (1, 2, 0, "a2"), (1, 1, 5, "a1y"), (1, 1, 3, "a1x") }
            .Select(o => new SiteNavigation { OwnerMerchantId = owner, DisplayOrder1 = o.Item1, DisplayOrder2 = o.Item2, DisplayOrder3 = o.Item3, Purpose = o.Item4 })
            .ToList();
        await Db.GetCollection<SiteNavigation>().InsertManyAsync([.. items, new SiteNavigation { OwnerMerchantId = DbObjectId.NewId(), Purpose = "theirs" }]);
        var query = new CategoryQuery { FilterBy = { DomainOwnerId = owner } };

        var navigation = await new SiteNavigationItemRepository(_core).GetSiteNavigationItemsAsync(query);
        Assert.Equal(["a1x", "a1y", "a2", "b"], navigation.Select(c => c.Purpose));
        Assert.Equal(items[3].Id, navigation[0].Id);
    }

    [Fact]
    public async Task NavigationNeedsADomainOwner()
    {
        var repository = new SiteNavigationItemRepository(_core);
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
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetThemeAsync(DbObjectId.Empty));
    }
}
