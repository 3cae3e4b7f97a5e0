/*
 * Describes a merchant's email template with its category, status, tags and usage figures, and the
 * users who created and last changed it.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>A merchant's email template, with its use count.</summary>
public class EmailTemplate : MerchantOwnedEntity
{
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public string? Notes { get; set; }
    public EmailTemplateCategory Category { get; set; }
    public EmailTemplateStatus Status { get; set; }
    /// <summary>
    /// Starts as an empty list, unlike the nullable Tags of Campaign and CustomerSegment.
    /// </summary>
    public List<string> Tags { get; set; } = [];
    public int UsageCount { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public DbObjectId CreatedByUserId { get; set; }
    public DbObjectId LastModifiedByUserId { get; set; }
}

/// <summary>
/// General and Draft (below) are both 0, so they are the values a new template has unless set.
/// </summary>
public enum EmailTemplateCategory
{
    General = 0,
    Marketing = 1,
    Transactional = 2
}

public enum EmailTemplateStatus
{
    Draft = 0,
    Active = 1,
    Archived = 2
}
