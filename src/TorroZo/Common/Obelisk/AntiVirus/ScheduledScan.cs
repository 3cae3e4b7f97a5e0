namespace TorroZo.Common.Obelisk.AntiVirus;

/// <summary>A scheduled anti-virus scan; only its status is queried and updated.</summary>
public class ScheduledScan : BaseEntity
{
    [DbColumn("status")] public EntityStatus Status { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
}
