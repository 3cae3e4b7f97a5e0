namespace TorroZo.Common.Global;

/// <summary>
/// Base of every stored entity. RestmeDbAttributeConvention maps the properties of each class
/// that derives from it; the Id is stored as the document's _id.
/// </summary>
public abstract class BaseEntity
{
    [RestmeDbId]
    public DbObjectId Id { get; set; }
}

/// <summary>Life-cycle status stored as an int (Active is 10).</summary>
public enum EntityStatus
{
    Enabled = 1,
    Disabled = 2,
    Active = 10,
    Inactive = 20,
    Deleted = 99
}
