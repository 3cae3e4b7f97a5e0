/*
 * Holds one campaign's figures for a period, as a merchant-owned entity with its owner and
 * timestamps.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>A campaign's figures over one period.</summary>
public class CampaignAnalytics : MerchantOwnedEntity
{
    public DbObjectId CampaignId { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
}
