namespace TorroZo.Common.Old.Storage;

/// <summary>Maps the long id a file had in the old store to the id of its file item.</summary>
public class LegacyFileItem : BaseEntity
{
    public long LegacyId { get; set; }
}
