/*
 * A stored country with status and name, plus its empty query and collection types.
 */
namespace TorroZo.Common.Directory;

public class Country : BaseEntity
{
    public EntityStatus Status { get; set; }
    public string Name { get; set; } = "";
}

public class CountryQuery : EntityQuery
{
}

public class CountryCollection : EntityCollection<Country>
{
}
