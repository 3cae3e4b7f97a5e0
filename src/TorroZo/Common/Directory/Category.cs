namespace TorroZo.Common.Directory;

/// <summary>
/// A node of a merchant's category tree. Ancestors holds the path from the root down to the direct
/// parent (null for a root). Each kind T is stored in its own collection (category_...).
/// </summary>
public class Category<T> : BaseEntity
{
    public Category()
    {
    }

    /// <summary>Copies the stored fields of another category of the same kind.</summary>
    public Category(Category<T> source)
    {
        Id = source.Id;
        OwnerMerchantId = source.OwnerMerchantId;
        Purpose = source.Purpose;
        SortOrder = source.SortOrder;
        ParentId = source.ParentId;
        Ancestors = source.Ancestors;
    }

    public DbObjectId? OwnerMerchantId { get; set; }
    public string? Purpose { get; set; }
    public int SortOrder { get; set; }
    public DbObjectId? ParentId { get; set; }
    public DbObjectId[]? Ancestors { get; set; }
}

public class CategoryCollection<T> : EntityCollection<Category<T>>
{
    public CategoryCollection()
    {
    }

    public CategoryCollection(IEnumerable<Category<T>> categories) => AddRange(categories);
}

public class CategoryQuery : EntityQuery
{
    public CategoryFilter FilterBy { get; set; } = new();
}

public class CategoryFilter
{
    public DbObjectId? DomainOwnerId { get; set; }
    public CategoriesStoringType CategoryStoringType { get; set; }
}

/// <summary>How a category tree is stored: HierarchyArray keeps each node's ancestor ids.</summary>
public enum CategoriesStoringType
{
    HierarchyArray
}
