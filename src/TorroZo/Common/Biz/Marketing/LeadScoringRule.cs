using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>A rule that adds to lead scores; rules apply in Priority order.</summary>
public class LeadScoringRule : MerchantOwnedEntity
{
    public ScoreCategory Category { get; set; }
    public bool IsActive { get; set; }
    public int Priority { get; set; }
}

public enum ScoreCategory
{
    Demographic = 0,
    Behavioral = 1,
    Engagement = 2
}
