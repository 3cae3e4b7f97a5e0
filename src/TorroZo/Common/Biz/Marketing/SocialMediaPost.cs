using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>A post for one or more social platforms, optionally part of a campaign.</summary>
public class SocialMediaPost : MerchantOwnedEntity
{
    public PostStatus Status { get; set; }
    public List<SocialPlatform> Platforms { get; set; } = [];
    public string? CampaignId { get; set; }
}

public enum PostStatus
{
    Draft = 0,
    Scheduled = 1,
    Published = 2,
    Failed = 3
}

public enum SocialPlatform
{
    Facebook = 0,
    Instagram = 1,
    Twitter = 2,
    LinkedIn = 3
}
