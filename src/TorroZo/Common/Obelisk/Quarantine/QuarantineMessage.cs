namespace TorroZo.Common.Obelisk.Quarantine;

/// <summary>A message held back from a user's mailbox; released by clearing IsActive.</summary>
public class QuarantineMessage : BaseEntity
{
    [DbColumn("user_id")] public DbObjectId UserId { get; set; }
    [DbColumn("reason")] public string Reason { get; set; }
    [DbColumn("is_active")] public bool IsActive { get; set; }
    [DbColumn("released_at")] public DateTime? ReleasedAt { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
}
