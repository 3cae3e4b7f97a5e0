namespace TorroZo.Common.Websites;

/// <summary>
/// A product (or variant) in a user's cart at a merchant. CartType holds the int value of
/// <see cref="Websites.CartType"/>, which is how it is stored and queried.
/// </summary>
public class CartItem : BaseEntity
{
    public DbObjectId UserId { get; set; }
    public DbObjectId MerchantId { get; set; }
    public DbObjectId ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
    public int CartType { get; set; }
    public DateTime AddedOnUtc { get; set; }
}

/// <summary>Which list of a user's an item is in.</summary>
public enum CartType
{
    Normal = 0
}
