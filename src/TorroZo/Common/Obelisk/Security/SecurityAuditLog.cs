namespace TorroZo.Common.Obelisk.Security;

/// <summary>A security event: who (UserId), what (EventType), how serious (Severity) and when.</summary>
public class SecurityAuditLog : BaseEntity
{
    [DbColumn("user_id")] public DbObjectId UserId { get; set; }
    [DbColumn("event_type")] public string EventType { get; set; }
    [DbColumn("severity")] public string Severity { get; set; }
    [DbColumn("request_id")] public string RequestId { get; set; }
    [DbColumn("timestamp")] public DateTime Timestamp { get; set; }
}
