using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Campaigns;

/// <summary>An A/B test run within a campaign.</summary>
public class ABTest : MerchantOwnedEntity
{
    public DbObjectId CampaignId { get; set; }
}
