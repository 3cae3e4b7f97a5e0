/*
 * Checks BannerRepository: which banners count as active by flag, date window, placement and
 * merchant; merchant listings whose total is counted before paging; reads and changes limited to
 * the owning merchant; and impression and click counters feeding the analytics. Each test gets a
 * fresh database through its own repository.
 */
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Websites;

namespace TorroZo.Data.Repositories.Tests.Websites;

public class BannerRepositoryTests
{
    private readonly BannerRepository _repository = new(TestDatabase.NewCore());
    private static readonly DbObjectId Merchant = DbObjectId.NewId();

    /// <summary>
    /// Defaults: shared Merchant, placement "home", active, sort order 0, no date window.
    /// </summary>
    private Task<Banner> Create(string title, int sortOrder = 0, string placement = "home", bool active = true,
        DateTime? start = null, DateTime? end = null, DbObjectId? merchant = null)
        => _repository.CreateBannerAsync(new Banner
        {
            OwnerMerchantId = merchant ?? Merchant, Title = title, SortOrder = sortOrder, Placement = placement,
            IsActive = active, StartDate = start, EndDate = end
        });

    [Fact]
    public async Task ActiveBannersAreThoseInsideTheirWindowInSortOrder()
    {
        var now = DateTime.UtcNow;
        // Only the first three banners pass; the rest fail one rule each: start still ahead, end
        // already passed, switched off, other placement, other merchant.
        await Create("second", 2, start: now.AddDays(-1), end: now.AddDays(1));
        await Create("first", 1);
        await Create("third", 3, end: now.AddDays(1));
        await Create("not yet", 0, start: now.AddDays(1));
        await Create("over", 0, end: now.AddDays(-1));
        await Create("off", 0, active: false);
        await Create("footer", 0, placement: "footer");
        await Create("foreign", 0, merchant: DbObjectId.NewId());

        var active = await _repository.GetActiveBannersAsync(Merchant);
        // Sorted by ascending SortOrder; a missing start or end leaves that side open, and even
        // without a placement argument the footer banner is left out.
        Assert.Equal(["first", "second", "third"], active.Select(b => b.Title));
        Assert.Equal(["first", "second"], (await _repository.GetActiveBannersAsync(Merchant, limit: 2)).Select(b => b.Title));
    }

    [Fact]
    public async Task MerchantBannersAreFilteredCountedBeforePagingAndPaged()
    {
        // b1 to b5 with sort orders 1 to 5; the even ones go to the footer and b5 is inactive.
        for (var i = 1; i <= 5; i++)
            await Create("b" + i, i, placement: i % 2 == 0 ? "footer" : "home", active: i != 5);
        await Create("foreign", 0, merchant: DbObjectId.NewId());

        // Pages count from one: page 2 of size 2 is b3, b4, while the total counts all five of
        // this merchant's banners.
        var (page, total) = await _repository.GetBannersByMerchantAsync(Merchant, page: 2, limit: 2);
        Assert.Equal(5, total);
        Assert.Equal(["b3", "b4"], page.Select(b => b.Title));
        // Home and active leaves b1 and b3, since b5 is inactive.
        var (home, homeTotal) = await _repository.GetBannersByMerchantAsync(Merchant, "home", isActive: true);
        Assert.Equal(2, homeTotal);
        Assert.Equal(["b1", "b3"], home.Select(b => b.Title));
    }

    [Fact]
    public async Task OnlyTheOwningMerchantReadsChangesAndDeletesABanner()
    {
        var banner = await Create("summer", 1);
        var stranger = DbObjectId.NewId();
        Assert.Null(await _repository.GetBannerByIdAsync(banner.Id, stranger));

        banner.Title = "autumn";
        // An update returns the instance it was given; after the delete below it returns null.
        Assert.Same(banner, await _repository.UpdateBannerAsync(banner));
        Assert.True(await _repository.UpdateSortOrderAsync(banner.Id, Merchant, 7));
        Assert.True(await _repository.ToggleActiveStatusAsync(banner.Id, Merchant, false));
        // Changes made under a merchant that does not own the banner return false.
        Assert.False(await _repository.ToggleActiveStatusAsync(banner.Id, stranger, true));
        var stored = await _repository.GetBannerByIdAsync(banner.Id, Merchant);
        Assert.Equal(("autumn", 7, false), (stored!.Title, stored.SortOrder, stored.IsActive));

        Assert.False(await _repository.DeleteBannerAsync(banner.Id, stranger));
        Assert.True(await _repository.DeleteBannerAsync(banner.Id, Merchant));
        Assert.Null(await _repository.GetBannerByIdAsync(banner.Id, Merchant));
        Assert.Null(await _repository.UpdateBannerAsync(banner));
    }

    [Fact]
    public async Task ImpressionsAndClicksAreCountedIntoTheAnalytics()
    {
        var banner = await Create("sale");
        for (var i = 0; i < 4; i++)
            Assert.True(await _repository.TrackImpressionAsync(banner.Id));
        Assert.True(await _repository.TrackClickAsync(banner.Id));
        Assert.False(await _repository.TrackClickAsync(DbObjectId.NewId()));

        var analytics = await _repository.GetBannerAnalyticsAsync(banner.Id, Merchant);
        // Click-through rate is clicks over impressions as a percentage: 1 / 4 × 100 = 25.
        Assert.Equal((banner.Id.ToString(), "sale", "home", 4, 1, 25m),
            (analytics!.BannerId, analytics.Title, analytics.Placement, analytics.ImpressionCount, analytics.ClickCount,
                analytics.ClickThroughRate));
        // A banner with no impressions reports 0 rather than dividing by zero.
        Assert.Equal(0m, (await _repository.GetBannerAnalyticsAsync((await Create("new")).Id, Merchant))!.ClickThroughRate);
        Assert.Null(await _repository.GetBannerAnalyticsAsync(banner.Id, DbObjectId.NewId()));
    }
}
