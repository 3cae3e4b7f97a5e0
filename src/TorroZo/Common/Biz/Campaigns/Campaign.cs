/*
 * Describes a merchant's campaign: the channel it goes out on, its execution status, optional tags
 * and segment ids, an optional schedule time, and a collection type for lists of campaigns.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Campaigns;

/// <summary>A marketing campaign sent over one channel to customer segments.</summary>
public class Campaign : MerchantOwnedEntity
{
    public CampaignChannelType ChannelType { get; set; }
    public CampaignExecutionStatus Status { get; set; }
    public List<string>? Tags { get; set; }
    public List<DbObjectId>? SegmentIds { get; set; }
    public DateTime? ScheduledDate { get; set; }
}

public class CampaignCollection : EntityCollection<Campaign>
{
}

public enum CampaignChannelType
{
    Email = 1,
    Sms = 2,
    Push = 3
}

public enum CampaignExecutionStatus
{
    Draft = 1,
    Scheduled = 2,
    Running = 3,
    Completed = 4
}
