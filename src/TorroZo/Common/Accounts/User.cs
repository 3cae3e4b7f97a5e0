namespace TorroZo.Common.Accounts;

/// <summary>A user of the account model with long ids, read through dictionary filters.</summary>
public class User
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public long OwnerAccountId { get; set; }
    public long AssociatedSalesChannelId { get; set; }
}
