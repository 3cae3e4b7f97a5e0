/*
 * A merchant's customer with contact fields and a business type whose enum starts at 1, so the
 * default value 0 matches no named member.
 */
namespace TorroZo.Common.Biz.Customers;

/// <summary>A merchant's customer.</summary>
public class Customer : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = "";
    public string? PrimaryEmail { get; set; }
    public string? OfficePhone { get; set; }
    public string? City { get; set; }
    public CustomerBusinessType BusinessType { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public enum CustomerBusinessType
{
    Individual = 1,
    Business = 2
}
