namespace TorroZo.Common.Directory;

/// <summary>A postal address of a contact or a customer, within a merchant.</summary>
public class Address : BaseEntity
{
    public DbObjectId? OwnerContactId { get; set; }
    public DbObjectId? OwnerCustomerId { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public AddressPurpose AddressPurpose { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public enum AddressPurpose
{
    Billing = 1,
    Shipping = 2
}
