/*
 * A stored language with status and name; its query adds an optional NameKeywords string.
 */
namespace TorroZo.Common.Directory;

public class Language : BaseEntity
{
    public EntityStatus Status { get; set; }
    public string Name { get; set; } = "";
}

public class LanguageQuery : EntityQuery
{
    public string? NameKeywords { get; set; }
}

public class LanguageCollection : EntityCollection<Language>
{
}
