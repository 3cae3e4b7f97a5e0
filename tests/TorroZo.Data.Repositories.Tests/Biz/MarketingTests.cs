/*
 * Creates customer segments, campaign analytics, email templates, lead scoring rules, nurturing
 * campaigns, marketing automations and social posts, and checks each repository's filters, paging,
 * sorting and counters for one merchant. Some repositories are built from OeCore and others from a
 * DbCentre over it. A record of another merchant is added where a filter must leave it out.
 */
using TorroZo.Common.Biz.Marketing;
using TorroZo.Data.Repositories.Biz.Marketing;

namespace TorroZo.Data.Repositories.Tests.Biz;

public class MarketingTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    private readonly DbObjectId _user = DbObjectId.NewId();

    [Fact]
    public async Task SegmentsAreSearchedAndDynamicOnesComeDueForRefresh()
    {
        var segments = new CustomerSegmentRepository(_core);
        var vip = await segments.CreateAsync(new CustomerSegment { OwnerMerchantId = _merchant, Name = "VIP", IsActive = true, IsDynamic = true, RefreshFrequency = SegmentRefreshFrequency.Hourly, Tags = ["gold"] }, _user);
        var fresh = await segments.CreateAsync(new CustomerSegment { OwnerMerchantId = _merchant, Name = "New", IsActive = true, IsDynamic = true, RefreshFrequency = SegmentRefreshFrequency.Hourly }, _user);
        // Static and inactive, but tagged "gold" like VIP, so it counts in the tag search.
        await segments.CreateAsync(new CustomerSegment { OwnerMerchantId = _merchant, Name = "Static", Tags = ["gold"] }, _user);

        // Setting the customer count marks the segment as refreshed, so only VIP is still due.
        await segments.UpdateCustomerCountAsync(fresh.Id, _merchant, 12);
        Assert.Equal(vip.Id, (await segments.GetDynamicSegmentsNeedingRefreshAsync(_merchant, SegmentRefreshFrequency.Hourly)).Single().Id);
        var gold = await segments.SearchAsync(_merchant, tags: ["gold"], pageSize: 1);
        // Two segments carry "gold"; a page of one holds one, while the total is still two.
        Assert.Equal((1, 2), (gold.Count, gold.TotalRecordsCount));
        Assert.Equal(12, (await segments.GetByNameAsync("New", _merchant))!.CustomerCount);
        Assert.True(await segments.DeleteAsync(vip.Id, _merchant));
    }

    [Fact]
    public async Task CampaignAnalyticsAreUpsertedAndReadByCampaignAndPeriod()
    {
        var analytics = new CampaignAnalyticsRepository(_core);
        var campaign = DbObjectId.NewId();
        var january = await analytics.UpsertAsync(new CampaignAnalytics { OwnerMerchantId = _merchant, CampaignId = campaign, PeriodStartUtc = new DateTime(2025, 1, 1), PeriodEndUtc = new DateTime(2025, 1, 31) });
        await analytics.UpsertAsync(new CampaignAnalytics { OwnerMerchantId = _merchant, CampaignId = DbObjectId.NewId(), PeriodStartUtc = new DateTime(2025, 2, 1), PeriodEndUtc = new DateTime(2025, 2, 28) });
        var created = january.CreatedOnUtc;
        // Upserting the same record again updates it: the id and creation time stay.
        await analytics.UpsertAsync(january);

        var read = await analytics.GetByCampaignIdAsync(campaign, _merchant);
        Assert.Equal(january.Id, read!.Id);
        Assert.Equal(created, read.CreatedOnUtc, TimeSpan.FromMilliseconds(1));
        Assert.Null(await analytics.GetByCampaignIdAsync(campaign, DbObjectId.NewId()));
        // An unknown campaign id in the list just yields nothing for that id.
        Assert.Single(await analytics.GetByCampaignIdsAsync([campaign, DbObjectId.NewId()], _merchant));
        Assert.Equal(2, (await analytics.GetByMerchantAsync(_merchant)).Count);
        // The range 1 January to 1 February returns only January; February is left out although
        // its start equals the range end.
        Assert.Equal(january.Id, (await analytics.GetByMerchantAsync(_merchant, new DateTime(2025, 1, 1), new DateTime(2025, 2, 1))).Single().Id);
    }

    [Fact]
    public async Task EmailTemplatesAreListedFilteredSortedAndCounted()
    {
        // This repository takes a DbCentre rather than the core.
        var templates = new EmailTemplateRepository(new DbCentre(_core));
        var welcome = await templates.CreateAsync(new EmailTemplate { OwnerMerchantId = _merchant, Name = "Welcome", Subject = "Hello", Tags = ["onboarding"], Category = EmailTemplateCategory.Transactional }, _user);
        await templates.CreateAsync(new EmailTemplate { OwnerMerchantId = _merchant, Name = "Sale", Subject = "Big sale", Notes = "hello again" }, _user);
        await templates.CreateAsync(new EmailTemplate { OwnerMerchantId = DbObjectId.NewId(), Name = "Hello" }, _user);

        // "ello" matches Welcome by its subject "Hello" and Sale by its notes "hello again"; the
        // other merchant's "Hello" template is filtered out, and name_asc puts Sale before
        // Welcome.
        var (found, total) = await templates.ListAsync(_merchant, searchTerm: "ello", sortBy: "name_asc");
        Assert.Equal(["Sale", "Welcome"], found.Select(t => t.Name));
        Assert.Equal(2, total);
        Assert.Equal(welcome.Id, (await templates.ListAsync(_merchant, tags: ["onboarding"])).Templates.Single().Id);

        await templates.IncrementUsageAsync(welcome.Id, _merchant);
        await templates.IncrementUsageAsync(welcome.Id, _merchant);
        Assert.Equal(2, (await templates.GetByIdAsync(welcome.Id, _merchant))!.UsageCount);
        // With two uses, Welcome leads when sorted by usage descending.
        Assert.Equal("Welcome", (await templates.ListAsync(_merchant, sortBy: "usage_desc")).Templates[0].Name);
        Assert.True(await templates.DeleteAsync(welcome.Id, _merchant));
    }

    [Fact]
    public async Task LeadRulesNurturingAutomationsAndSocialPostsArePagedPerMerchant()
    {
        var leads = new LeadScoringRepository(new DbCentre(_core));
        // Priorities are inserted out of order, and the priority 1 rule is the only inactive one.
        foreach (var priority in new[] { 3, 1, 2 })
            await leads.CreateRuleAsync(new LeadScoringRule { OwnerMerchantId = _merchant, Priority = priority, IsActive = priority > 1, Category = ScoreCategory.Engagement });
        var (rules, ruleCount) = await leads.ListRulesAsync(_merchant, ScoreCategory.Engagement, pageSize: 2);
        // Rules come back by ascending priority with the inactive one included, two per page out
        // of three.
        Assert.Equal([1, 2], rules.Select(r => r.Priority));
        Assert.Equal(3, ruleCount);
        var nurture = await leads.CreateCampaignAsync(new LeadNurturingCampaign { OwnerMerchantId = _merchant, Status = CampaignStatus.Active });
        Assert.Equal(nurture.Id, (await leads.ListCampaignsAsync(_merchant, CampaignStatus.Active)).Campaigns.Single().Id);

        var automations = new MarketingAutomationRepository(_core);
        var active = await automations.CreateAsync(new MarketingAutomation { OwnerMerchantId = _merchant, Status = AutomationStatus.ACTIVE }, _user);
        await automations.CreateAsync(new MarketingAutomation { OwnerMerchantId = _merchant, Status = AutomationStatus.PAUSED }, _user);
        Assert.Equal(active.Id, (await automations.GetActiveAutomationsAsync(_merchant)).Single().Id);
        // Two automations exist, so a page of size 1 holds one.
        Assert.Single(await automations.GetPagedAsync(_merchant, 1, 1));
        Assert.Equal(1, await automations.GetCountAsync(_merchant, AutomationStatus.PAUSED));
        var scheduled = await automations.CreateAsync(new MarketingAutomation { OwnerMerchantId = _merchant, Type = AutomationType.SCHEDULED, Tags = ["spring"] }, _user);
        Assert.Equal(scheduled.Id, (await automations.GetPagedAsync(_merchant, 0, 10, automationType: AutomationType.SCHEDULED)).Single().Id);
        // Tags match on any: "spring" is enough even though "summer" is absent.
        Assert.Equal(1, await automations.GetCountAsync(_merchant, tags: ["spring", "summer"]));

        var social = new SocialMediaRepository(new DbCentre(_core));
        var post = await social.CreatePostAsync(new SocialMediaPost { OwnerMerchantId = _merchant, Platforms = [SocialPlatform.Instagram], CampaignId = "spring" });
        await social.CreatePostAsync(new SocialMediaPost { OwnerMerchantId = _merchant, Platforms = [SocialPlatform.Facebook] });
        // The platform filter keeps only the Instagram post; the result is a tuple whose items
        // hold the page.
        Assert.Equal(post.Id, (await social.ListPostsAsync(_merchant, platform: SocialPlatform.Instagram)).items.Single().Id);
    }
}
