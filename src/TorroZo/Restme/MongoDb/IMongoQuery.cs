using System.Linq.Expressions;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// A query over one collection, built by chaining filters, order and paging, then run by one of
/// the terminal methods. Filters come from expressions or dictionaries of stored names.
/// </summary>
public interface IMongoQuery<T>
{
    IMongoQuery<T> Where(Expression<Func<T, bool>> filter);

    /// <summary>Adds the filter unless skip is true.</summary>
    IMongoQuery<T> Where(bool skip, Expression<Func<T, bool>> filter);

    IMongoQuery<T> Query(Expression<Func<T, bool>> filter);
    IMongoQuery<T> Query(Dictionary<string, object> filter);
    IMongoQuery<T> WithTransaction(IClientSessionHandle session);

    IMongoQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> key);
    IMongoQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> key);
    IMongoQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> key);
    IMongoQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> key);
    IMongoQuery<T> OrderBy(Column column);
    IMongoQuery<T> Sort(string? sort);

    IMongoQuery<T> Skip(int skip);
    IMongoQuery<T> Take(int take);
    IMongoQuery<T> Limit(int take);
    IMongoQuery<T> Limit(int skip, int take);

    /// <summary>Zero-based page; the sort string, if given, is added to the order.</summary>
    IMongoQuery<T> Paginated(int pageIndex, int pageSize, string? sort);

    ProjectedQuery<TResult> Select<TResult>(Expression<Func<T, TResult>> projection);
    Task<List<TResult>> SelectAsync<TResult>(Expression<Func<T, TResult>> projection);

    Task<List<T>> ToListAsync();
    Task<T?> FirstOrDefaultAsync();
    /// <summary>Counts every match, whatever Skip and Take say.</summary>
    Task<long> CountAsync();
    Task<bool> AnyAsync();

    /// <summary>The matches, usable as a list or (through a conversion) as the first match.</summary>
    Task<FetchResult<T>> FetchAsync();

    /// <summary>The matches as TResult; a collection type receives all matches as its one item.</summary>
    Task<FetchResult<TResult>> FetchAsync<TResult>();

    Task<TCollection?> FetchAsync<TItem, TCollection>(bool expectTotalCount = false, bool throwIfNull = false)
        where TCollection : List<TItem>, new();

    Task<TCollection?> FetchAsync<TItem, TCollection>(int pageIndex, int pageSize, bool expectTotalCount = false)
        where TCollection : List<TItem>, new();

    Task<DeleteResult> DeleteAsync();
    Task<DeleteResult> DeleteOneAsync();
    Task<DeleteResult> DeleteManyAsync();

    /// <summary>Sets the given stored fields on the first match.</summary>
    Task<UpdateResult> UpdateOneAsync(Dictionary<string, object> set);

    /// <summary>Inserts the entity and returns it (with its new id).</summary>
    Task<T> InsertOneAsync(T entity);
    Task<T> InsertAsync(T entity);

    /// <summary>Replaces the stored entity with the same id, inserting it when upsert is true.</summary>
    Task<ReplaceOneResult> ReplaceAsync(T entity, bool upsert = false);
}

/// <summary>A stored field to order by.</summary>
public sealed record Column(string Name, bool IsDescending)
{
    public static Column Descending(string name) => new(name, true);
}

/// <summary>
/// What FetchAsync returns: the list of matches, which also converts to its first item (or the
/// default when nothing matched) where a single result is expected.
/// </summary>
public sealed class FetchResult<T> : List<T>
{
    public FetchResult()
    {
    }

    public FetchResult(IEnumerable<T> items) : base(items)
    {
    }

    public static implicit operator T?(FetchResult<T> result) => result.Count > 0 ? result[0] : default;
}
