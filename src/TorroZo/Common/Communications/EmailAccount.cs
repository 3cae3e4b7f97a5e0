namespace TorroZo.Common.Communications;

/// <summary>A mailbox a user of a merchant reads through the platform; DeletedAt marks a soft delete.</summary>
public class EmailAccount : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId UserId { get; set; }
    public string Email { get; set; } = "";
    public bool IsActive { get; set; }
    public int UnreadCount { get; set; }
    public long QuotaUsed { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class EmailAccountCollection : EntityCollection<EmailAccount>
{
}
