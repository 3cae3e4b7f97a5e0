/*
 * An automated marketing flow with a status, a type and optional tags; DRAFT and TRIGGERED are 0,
 * so they are its default values.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>An automated marketing flow.</summary>
public class MarketingAutomation : MerchantOwnedEntity
{
    public AutomationStatus Status { get; set; }
    public AutomationType Type { get; set; }
    public List<string>? Tags { get; set; }
}

public enum AutomationStatus
{
    DRAFT = 0,
    ACTIVE = 1,
    PAUSED = 2
}

public enum AutomationType
{
    TRIGGERED = 0,
    SCHEDULED = 1
}
