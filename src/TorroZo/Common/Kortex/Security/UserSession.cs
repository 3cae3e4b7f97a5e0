/*
 * Stores one session, found by SessionId, with its activity counters and termination details, and
 * the status enum it uses.
 */
namespace TorroZo.Common.Kortex.Security;

/// <summary>A signed-in session of a user.</summary>
public class UserSession : BaseEntity
{
    public string SessionId { get; set; } = string.Empty;
    public DbObjectId UserId { get; set; }
    public SessionStatus Status { get; set; }
    public DateTime LastActivityAt { get; set; }
    public long RequestCount { get; set; }
    public string? LastIpAddress { get; set; }
    /// <summary>
    /// Both termination fields are nullable, so a session with no recorded end keeps them null.
    /// </summary>
    public DateTime? TerminatedAt { get; set; }
    public string? TerminationReason { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public enum SessionStatus
{
    Active = 1,
    Terminated = 2,
    Expired = 3
}
