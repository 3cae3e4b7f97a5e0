/*
 * Stores and reads a merchant's category tree in a MongoDB collection, where each category keeps
 * its parent id and an Ancestors array holding its full path from the root. The list queries build
 * a filter on owner merchant and can narrow it by purpose. CreateAsync and UpdateAsync work out
 * Ancestors from the parent as stored in the database. GetDescendantsAsync and
 * GetCategoryWithAncestorsAsync rely on that array instead of walking the tree level by level.
 * When a category's parent changes, the category is replaced first and its descendants are
 * rewritten afterwards, because each rewrite reads its parent's new path back from the collection.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using MongoDB.Driver;
using System.Threading.Tasks;
using System.Linq;
using TorroZo.Common.EntityAbstractions;
using System.Collections.Generic;

namespace TorroZo.Data.Repositories.Directory;

/// <summary>
/// Each read, replace and delete filters by owner merchant id, so one merchant's query never
/// returns or changes another merchant's category; T is only the payload type of the stored
/// Category.
/// </summary>
public class CategoryRepository<T> : DataRepository where T: CategoryData
{
    public CategoryRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Get all categories for a specific merchant
    /// </summary>
    public async Task<List<Category<T>>> GetAllAsync(DbObjectId merchantId, string? purpose = null)
    {
        var collection = this.DbCentre.GetCollection<Category<T>>();
        var filter = Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, merchantId);
        
        // A null or empty purpose adds no purpose condition, so the call returns every category of
        // the merchant.
        if (!string.IsNullOrEmpty(purpose))
        {
            filter = Builders<Category<T>>.Filter.And(
                filter,
                Builders<Category<T>>.Filter.Eq(c => c.Purpose, purpose)
            );
        }

        // SortOrder is the only sort key, so categories with equal SortOrder come back in whatever
        // order the server returns them.
        return await collection.Find(filter)
            .SortBy(c => c.SortOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Get root categories (categories with no parent) for a specific merchant
    /// </summary>
    public async Task<List<Category<T>>> GetRootCategoriesAsync(DbObjectId merchantId, string? purpose = null)
    {
        var collection = this.DbCentre.GetCollection<Category<T>>();
        // A root is any category whose ParentId is null or DbObjectId.Empty, so both ways of
        // storing "no parent" are matched.
        var filter = Builders<Category<T>>.Filter.And(
            Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, merchantId),
            Builders<Category<T>>.Filter.Or(
                Builders<Category<T>>.Filter.Eq(c => c.ParentId, null),
                Builders<Category<T>>.Filter.Eq(c => c.ParentId, DbObjectId.Empty)
            )
        );

        if (!string.IsNullOrEmpty(purpose))
        {
            filter = Builders<Category<T>>.Filter.And(
                filter,
                Builders<Category<T>>.Filter.Eq(c => c.Purpose, purpose)
            );
        }

        return await collection.Find(filter)
            .SortBy(c => c.SortOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Get all child categories for a specific parent (root categories when no parent is given)
    /// </summary>
    public async Task<List<Category<T>>> GetByParentIdAsync(DbObjectId merchantId, DbObjectId? parentId, string? purpose = null)
    {
        var collection = this.DbCentre.GetCollection<Category<T>>();
        FilterDefinition<Category<T>> filter;
        // A missing or empty parentId gives the same root filter as GetRootCategoriesAsync, so one
        // call serves both the top level and any lower level of a tree view.
        if (!parentId.HasValue || parentId.Value.IsNullOrEmpty())
        {
            filter = Builders<Category<T>>.Filter.And(
                Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, merchantId),
                Builders<Category<T>>.Filter.Or(
                    Builders<Category<T>>.Filter.Eq(c => c.ParentId, null),
                    Builders<Category<T>>.Filter.Eq(c => c.ParentId, DbObjectId.Empty)
                )
            );
        }
        else
        {
            filter = Builders<Category<T>>.Filter.And(
                Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, merchantId),
                Builders<Category<T>>.Filter.Eq(c => c.ParentId, parentId)
            );
        }

        if (!string.IsNullOrEmpty(purpose))
        {
            filter = Builders<Category<T>>.Filter.And(
                filter,
                Builders<Category<T>>.Filter.Eq(c => c.Purpose, purpose)
            );
        }

        return await collection.Find(filter)
            .SortBy(c => c.SortOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Get a category by ID for a specific merchant
    /// </summary>
    public async Task<Category<T>?> GetByIdAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        // An empty id returns null without querying, which is also what callers get when the
        // category belongs to another merchant.
        if (categoryId.IsNullOrEmpty())
            return null;

        var collection = this.DbCentre.GetCollection<Category<T>>();
        var filter = Builders<Category<T>>.Filter.And(
            Builders<Category<T>>.Filter.Eq(c => c.Id, categoryId),
            Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, merchantId)
        );

        return await collection.Find(filter).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get multiple categories by IDs
    /// </summary>
    public async Task<List<Category<T>>> GetByIdsAsync(DbObjectId[] categoryIds, DbObjectId merchantId)
    {
        // A null or empty id array returns an empty list without running a query.
        if (categoryIds == null || !categoryIds.Any())
            return new List<Category<T>>();

        var collection = this.DbCentre.GetCollection<Category<T>>();
        var filter = Builders<Category<T>>.Filter.And(
            Builders<Category<T>>.Filter.In(c => c.Id, categoryIds),
            Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, merchantId)
        );

        // There is no sort here, and ids that are missing or owned by another merchant are left
        // out, so the result can be shorter than the input and in any order.
        return await collection.Find(filter).ToListAsync();
    }

    /// <summary>
    /// Get category with all its ancestors (breadcrumb path)
    /// </summary>
    public async Task<List<Category<T>>> GetCategoryWithAncestorsAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        var category = await GetByIdAsync(categoryId, merchantId);
        if (category == null)
            return new List<Category<T>>();

        var result = new List<Category<T>> { category };

        if (category.Ancestors != null && category.Ancestors.Any())
        {
            var ancestors = await GetByIdsAsync(category.Ancestors, merchantId);
            // Ancestors is stored root first, because the parent's path is copied and the parent
            // id appended. For example, Ancestors [A, B] on category C gives [A, B, C], a
            // breadcrumb ending at the requested category.
            result.InsertRange(0, ancestors.OrderBy(a => global::System.Array.IndexOf(category.Ancestors, a.Id)));
        }

        return result;
    }

    /// <summary>
    /// Get all descendants of a category
    /// </summary>
    public async Task<List<Category<T>>> GetDescendantsAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        var collection = this.DbCentre.GetCollection<Category<T>>();
        var filter = Builders<Category<T>>.Filter.And(
            Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, merchantId),
            Builders<Category<T>>.Filter.AnyEq(c => c.Ancestors, categoryId)
        );

        return await collection.Find(filter).ToListAsync();
    }

    /// <summary>
    /// Create a new category
    /// </summary>
    public async Task<Category<T>> CreateAsync(Category<T> category)
    {
        // Any Id the caller set is overwritten, so the returned object carries the id that was
        // stored.
        category.Id = DbObjectId.NewId();
        
        // Calculate ancestors based on parent
        if (category.ParentId.HasValue && !category.ParentId.Value.IsNullOrEmpty())
        {
            // If the parent isn't found for this merchant, Ancestors is left as the caller
            // supplied it.
            var parent = await GetByIdAsync(category.ParentId.Value, category.OwnerMerchantId ?? DbObjectId.Empty);
            if (parent != null)
            {
                var ancestors = new List<DbObjectId>();
                if (parent.Ancestors != null && parent.Ancestors.Any())
                {
                    ancestors.AddRange(parent.Ancestors);
                }
                // The parent's path plus the parent itself gives this category's path. For
                // example, a parent with [A] and id B yields [A, B].
                ancestors.Add(parent.Id);
                category.Ancestors = ancestors.ToArray();
            }
        }
        else
        {
            // Root categories store null rather than an empty array, and the readers here check
            // for both.
            category.Ancestors = null;
        }

        await this.DbCentre.GetCollection<Category<T>>().InsertOneAsync(category);
        return category;
    }

    /// <summary>
    /// Update an existing category
    /// </summary>
    public async Task<Category<T>> UpdateAsync(Category<T> category)
    {
        // Recalculate ancestors if parent has changed
        var existing = await GetByIdAsync(category.Id, category.OwnerMerchantId ?? DbObjectId.Empty);
        if (existing != null && existing.ParentId != category.ParentId)
        {
            // Ancestors is recomputed before the replace so the new path is written in the same
            // operation as the new parent.
            await RecalculateAncestorsAsync(category);
        }

        var collection = this.DbCentre.GetCollection<Category<T>>();
        // The replace matches on id and owner, as the earlier lookup does, so another merchant's
        // category is never overwritten.
        var filter = Builders<Category<T>>.Filter.And(
            Builders<Category<T>>.Filter.Eq(c => c.Id, category.Id),
            Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, category.OwnerMerchantId ?? DbObjectId.Empty)
        );
        // With upsert off, a category whose id and owner match nothing is not inserted, yet the
        // method still returns it unchanged.
        var options = new ReplaceOptions { IsUpsert = false };

        await collection.ReplaceOneAsync(filter, category, options);
        
        // Update descendants' ancestors if this category's path changed
        if (existing != null && existing.ParentId != category.ParentId)
        {
            // This runs after the replace because each descendant's path is rebuilt from its
            // parent as read from the database, which must already hold the new path.
            await RecalculateDescendantsAncestorsAsync(category);
        }

        return category;
    }

    /// <summary>
    /// Delete a category
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        var collection = this.DbCentre.GetCollection<Category<T>>();
        var filter = Builders<Category<T>>.Filter.And(
            Builders<Category<T>>.Filter.Eq(c => c.Id, categoryId),
            Builders<Category<T>>.Filter.Eq(c => c.OwnerMerchantId, merchantId)
        );

        var result = await collection.DeleteOneAsync(filter);
        // False means no category with that id exists for this merchant.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Recalculate ancestors for a category based on its parent
    /// </summary>
    private async Task RecalculateAncestorsAsync(Category<T> category)
    {
        // Null and DbObjectId.Empty both mark a root, so the path is cleared.
        if (category.ParentId == null || category.ParentId.Value.IsNullOrEmpty())
        {
            category.Ancestors = null;
            return;
        }

        // Reading the parent from the database, not from memory, is what makes the order of the
        // descendant rewrites matter.
        var parent = await GetByIdAsync(category.ParentId.Value, category.OwnerMerchantId ?? DbObjectId.Empty);
        if (parent != null)
        {
            var ancestors = new List<DbObjectId>();
            if (parent.Ancestors != null && parent.Ancestors.Any())
            {
                ancestors.AddRange(parent.Ancestors);
            }
            ancestors.Add(parent.Id);
            category.Ancestors = ancestors.ToArray();
        }
    }

    /// <summary>
    /// Recalculate ancestors for all descendants of a category
    /// </summary>
    private async Task RecalculateDescendantsAncestorsAsync(Category<T> category)
    {
        var descendants = await GetDescendantsAsync(category.Id, category.OwnerMerchantId ?? DbObjectId.Empty);
        // Sorting by the old path length rewrites shallower categories first, so each child's
        // parent already has its new path stored when the child reads it.
        foreach (var descendant in descendants.OrderBy(d => d.Ancestors?.Length ?? 0))
        {
            await RecalculateAncestorsAsync(descendant);
            // The descendant's ParentId matches what is stored, so this UpdateAsync only replaces
            // the document and does not start another descendant rewrite.
            await UpdateAsync(descendant);
        }
    }
}
