/*
 * Describes a merchant's customer segment: its name, tags, customer count, refresh frequency and
 * last refresh time, and who created and last updated it.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>A named group of customers; a dynamic one is recounted at its refresh frequency.</summary>
public class CustomerSegment : MerchantOwnedEntity
{
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDynamic { get; set; }
    public List<string>? Tags { get; set; }
    public int CustomerCount { get; set; }
    public SegmentRefreshFrequency RefreshFrequency { get; set; }
    public DateTime? LastRefreshedOnUtc { get; set; }
    public DbObjectId CreatedBy { get; set; }
    public DbObjectId UpdatedBy { get; set; }
}

public class CustomerSegmentCollection : EntityCollection<CustomerSegment>
{
}

/// <summary>
/// Manual is 0, so a new segment has it unless the frequency is set.
/// </summary>
public enum SegmentRefreshFrequency
{
    Manual = 0,
    Hourly = 1,
    Daily = 2,
    Weekly = 3
}
