/*
 * A lead nurturing campaign with its own CampaignStatus enum, where Draft is 0, unlike
 * Campaigns.CampaignExecutionStatus, where Draft is 1.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>A campaign that nurtures leads.</summary>
public class LeadNurturingCampaign : MerchantOwnedEntity
{
    public CampaignStatus Status { get; set; }
}

public enum CampaignStatus
{
    Draft = 0,
    Active = 1,
    Paused = 2,
    Completed = 3
}
