namespace TorroZo.Common.Biz.Commerce;

/// <summary>The contact part of an order's billing or shipping address.</summary>
public class ContactAddress
{
    public string? ContactEmail { get; set; }
    public string? ContactPhoneNumber { get; set; }
}
