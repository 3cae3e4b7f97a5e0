namespace TorroZo.Common.Accounts;

/// <summary>A token issued to an app client of the account model with long ids.</summary>
public class AppToken : BaseEntity
{
    public long AppClientId { get; set; }
    public DateTime ExpiresOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class AppTokenCollection : EntityCollection<AppToken>
{
}
