namespace TorroZo.Common.Platform;

/// <summary>A role on the platform, each with its permission template.</summary>
public enum PlatformRole
{
    PlatformAdmin = 1,
    Staff = 2,
    MerchantOwner = 3,
    MerchantStaff = 4,
    Customer = 5
}
