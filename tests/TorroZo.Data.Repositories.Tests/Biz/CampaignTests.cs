/*
 * Creates campaigns, A/B tests and promotions for one merchant and reads them back through their
 * repositories, checking that each read is scoped to the merchant given. The campaign test runs
 * create, search, status update and delete in turn. The promotion test records usages before
 * reading analytics, since the counts and averages it checks come from those usage records.
 */
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Data.Repositories.Biz.Campaigns;

namespace TorroZo.Data.Repositories.Tests.Biz;

public class CampaignTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    /// <summary>
    /// One merchant and one acting user per test instance; they pass as the owner filter and as the
    /// user on each create or update.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    private readonly DbObjectId _user = DbObjectId.NewId();

    [Fact]
    public async Task CampaignsAreSearchedAndTheirAbTestIsReadBack()
    {
        var campaigns = new CampaignRepository(_core);
        var segment = DbObjectId.NewId();
        var spring = await campaigns.CreateAsync(new Campaign { OwnerMerchantId = _merchant, ChannelType = CampaignChannelType.Email, Tags = ["spring", "sale"], SegmentIds = [segment] }, _user);
        await campaigns.CreateAsync(new Campaign { OwnerMerchantId = _merchant, ChannelType = CampaignChannelType.Sms, Tags = ["sale"] }, _user);
        var due = await campaigns.CreateAsync(new Campaign { OwnerMerchantId = _merchant, Status = CampaignExecutionStatus.Scheduled, ScheduledDate = DateTime.UtcNow.AddHours(-1) }, _user);
        // The same "sale" tag under another merchant; the merchant filter must keep it out of the
        // search total.
        await campaigns.CreateAsync(new Campaign { OwnerMerchantId = DbObjectId.NewId(), Tags = ["sale"] }, _user);

        // Tags match if any one matches: two of this merchant's campaigns carry "sale" and none
        // carry "winter", so the page of one holds one item while the total counts two.
        var sale = await campaigns.SearchAsync(_merchant, tags: ["sale", "winter"], pageSize: 1);
        Assert.Single(sale);
        Assert.Equal(2, sale.TotalRecordsCount);
        Assert.Equal(spring.Id, (await campaigns.GetBySegmentIdAsync(segment, _merchant)).Single().Id);
        // Only the campaign scheduled an hour before now is due.
        Assert.Equal(due.Id, (await campaigns.GetScheduledCampaignsAsync(_merchant, DateTime.UtcNow)).Single().Id);
        await campaigns.UpdateStatusAsync(spring.Id, _merchant, CampaignExecutionStatus.Running, _user);
        Assert.Equal(CampaignExecutionStatus.Running, (await campaigns.GetByIdAsync(spring.Id, _merchant))!.Status);

        var tests = new ABTestRepository(_core);
        var test = await tests.CreateAsync(new ABTest { OwnerMerchantId = _merchant, CampaignId = spring.Id }, _user);
        Assert.Equal(test.Id, (await tests.GetByCampaignIdAsync(spring.Id, _merchant)).Id);
        // The right id under another merchant yields null.
        Assert.Null(await tests.GetByIdAsync(test.Id, DbObjectId.NewId()));
        Assert.True(await tests.DeleteAsync(test.Id, _merchant));
        Assert.True(await campaigns.DeleteAsync(spring.Id, _merchant));
        Assert.Null(await campaigns.GetByIdAsync(spring.Id, _merchant));
    }

    [Fact]
    public async Task PromotionUsesAreCountedPerCustomerAndInTheAnalytics()
    {
        var promotions = new PromotionRepository(_core);
        var now = DateTime.UtcNow;
        var promotion = await promotions.CreatePromotionAsync(new Promotion
        {
            OwnerMerchantId = _merchant, Code = "spring10", Title = "Spring", IsActive = true,
            StartDate = now.AddDays(-1), EndDate = now.AddDays(1), MaxUses = 2, Category = "seasonal"
        });
        // Its end date passed eight days ago, so it is active by flag only.
        await promotions.CreatePromotionAsync(new Promotion { OwnerMerchantId = _merchant, Code = "OLD", StartDate = now.AddDays(-9), EndDate = now.AddDays(-8), IsActive = true });

        // Code lookups ignore case: "Spring10" finds "spring10".
        Assert.Equal(promotion.Id, (await promotions.GetPromotionByCodeAsync("Spring10", _merchant)).Id);
        Assert.False(await promotions.IsCodeUniqueAsync("SPRING10", _merchant));
        Assert.Equal(promotion.Id, (await promotions.GetActivePromotionsAsync(_merchant)).Single().Id);
        // The isActive filter goes by the flag, so the expired OLD promotion is counted too: one
        // on the page, two in total.
        var (page, total) = await promotions.GetPromotionsByMerchantAsync(_merchant, isActive: true, limit: 1);
        Assert.Equal((1, 2), (page.Count, total));

        var customer = DbObjectId.NewId();
        await promotions.RecordUsageAsync(new PromotionUsage { PromotionId = promotion.Id, CustomerId = customer, DiscountAmount = 10, OrderTotal = 100 });
        await promotions.RecordUsageAsync(new PromotionUsage { PromotionId = promotion.Id, CustomerId = customer, DiscountAmount = 20, OrderTotal = 50 });
        Assert.Equal(2, await promotions.GetCustomerUsageCountAsync(promotion.Id, customer));
        // After two uses the promotion has reached MaxUses 2 and drops out of the active list.
        Assert.Empty(await promotions.GetActivePromotionsAsync(_merchant));

        var analytics = await promotions.GetPromotionAnalyticsAsync(promotion.Id, _merchant);
        // From the two usages: 2 uses by 1 customer, discount 10 + 20 = 30, average discount 30 /
        // 2 = 15, average order value (100 + 50) / 2 = 75.
        Assert.Equal((2, 1, 30m, 15m, 75m), (analytics.TotalUses, analytics.UniqueCustomers, analytics.TotalDiscountGiven, analytics.AverageDiscountAmount, analytics.AverageOrderValue));
        // Asking under another merchant throws rather than returning empty analytics.
        await Assert.ThrowsAsync<ArgumentException>(() => promotions.GetPromotionAnalyticsAsync(promotion.Id, DbObjectId.NewId()));

        promotion.Title = "Spring sale";
        Assert.NotNull(await promotions.UpdatePromotionAsync(promotion));
        promotion.OwnerMerchantId = DbObjectId.NewId();
        // With the owner changed the update finds no match and returns null.
        Assert.Null(await promotions.UpdatePromotionAsync(promotion));
        Assert.True(await promotions.DeletePromotionAsync(promotion.Id, _merchant));
    }
}
