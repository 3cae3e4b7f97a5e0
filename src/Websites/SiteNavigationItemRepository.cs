/*
 * Loads one domain owner's site navigation entries and wraps them as a category collection. Input
 * is checked first: a missing owner id, or any storing type other than HierarchyArray, throws
 * before the database is read.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Websites;
using TorroZo.Restme.MongoDb;

// ReSharper disable once CheckNamespace

namespace TorroZo.Data.Repositories.Websites;

public class SiteNavigationItemRepository : DataRepository
{
    public SiteNavigationItemRepository(OeCore oeCore) : base(oeCore)
    {
    }


    /// <summary>
    /// Both checks must pass before any read. Only the domain owner's items are returned.
    /// </summary>
    public async Task<CategoryCollection<SiteNavigationData>> GetSiteNavigationItemsAsync(CategoryQuery query)
    {
        if (query.FilterBy.DomainOwnerId.IsNullOrEmpty())
        {
            throw new ArgumentException("Missing Required Argument - Domain Owner");
        }

        if (query.FilterBy.CategoryStoringType != CategoriesStoringType.HierarchyArray)
        {
            throw new NotSupportedException("Supported category storing format is only HierarchyArray");
        }

        // Sorting by the three display-order fields in turn fixes each entry's position; ties on
        // DisplayOrder1 fall to DisplayOrder2, then to DisplayOrder3.
        var result = await DbCentre.SiteNavigations
            .Where(x => x.OwnerMerchantId == query.FilterBy.DomainOwnerId)
            .OrderBy(x => x.DisplayOrder1)
            .ThenBy(x => x.DisplayOrder2)
            .ThenBy(x => x.DisplayOrder3)
            .FetchAsync();
        // Each record becomes one Category, keeping the sorted order.
        return new CategoryCollection<SiteNavigationData>(result.ConvertAll(source =>
            new Category<SiteNavigationData>(source)));
    }
}
