using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>A merchant's connected account on a social platform.</summary>
public class SocialMediaAccount : MerchantOwnedEntity
{
    public SocialPlatform Platform { get; set; }
}
