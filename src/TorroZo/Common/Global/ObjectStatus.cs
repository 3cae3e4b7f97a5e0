// Biz/Products/TagRepository compares Tag<T>.Status with GeneralStatus.Active, BrandRepository with
// ObjectStatus.Active: both names denote the one status enum of Tag<T>.
global using GeneralStatus = TorroZo.Common.Global.ObjectStatus;

namespace TorroZo.Common.Global;

/// <summary>Status of a tag-like object, stored as an int (Active is 10, as in EntityStatus).</summary>
public enum ObjectStatus
{
    Active = 10,
    Inactive = 20,
    Deleted = 99
}
