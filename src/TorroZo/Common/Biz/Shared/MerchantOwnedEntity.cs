namespace TorroZo.Common.Biz.Shared;

/// <summary>Base of the Biz entities a merchant owns, with their creation and update times.</summary>
public abstract class MerchantOwnedEntity : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
