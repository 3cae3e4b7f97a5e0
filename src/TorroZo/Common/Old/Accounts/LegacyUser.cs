namespace TorroZo.Common.Old.Accounts;

/// <summary>A user carried over from the old user store.</summary>
public class LegacyUser : BaseEntity
{
    public string Email { get; set; } = "";
    public string Username { get; set; } = "";
}
