namespace TorroZo.Common.Accounts;

/// <summary>A merchant account of the account model with long ids; Status 10 is active.</summary>
public class MerchantAccount
{
    public long Id { get; set; }
    public int Status { get; set; }
}
