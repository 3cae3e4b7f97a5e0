using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>The score of one lead.</summary>
public class LeadScore : MerchantOwnedEntity
{
    public DbObjectId LeadId { get; set; }
}
