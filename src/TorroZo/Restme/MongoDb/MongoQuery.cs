/*
 * Builds a MongoDB query step by step, then runs it. Every chaining call goes through With, which
 * clones the query and copies its filter and sort lists, so a base query never changes and can be
 * branched. The terminal methods use Filter, which joins the collected filters with AND, or Find,
 * which also applies sort, skip and limit. Every read and write passes the session when
 * WithTransaction has set one. Skip and limit affect only the Find-based reads, never counts,
 * deletes or updates.
 */
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using TorroZo.Collections;
using TorroZo.Restme.MongoDb.LinqToMongo;
using TorroZo.Restme.MongoDb.Utils;
using TorroZo.Restme.Utils;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// IMongoQuery over a collection. Each chained call returns a new query, so a query can be
/// reused as the base of others.
/// </summary>
public class MongoQuery<T>(IMongoCollection<T> collection) : IMongoQuery<T>
{
    /// <summary>
    /// Filters are joined with AND at run time. Each clone gets its own copy of this list, so
    /// sibling queries never see each other's filters.
    /// </summary>
    private List<FilterDefinition<T>> _filters = [];
    private List<SortDefinition<T>> _sorts = [];
    /// <summary>
    /// Null means no skip or limit is sent to the server.
    /// </summary>
    private int? _skip;
    private int? _limit;
    /// <summary>
    /// When set, every collection call runs inside this session.
    /// </summary>
    private IClientSessionHandle? _session;

    /// <summary>
    /// QueryExpressionRewriter first turns id.IsOneOf(ids) into ids.Contains(id), a form the driver
    /// can translate.
    /// </summary>
    public IMongoQuery<T> Where(Expression<Func<T, bool>> filter)
        => With(q => q._filters.Add(Builders<T>.Filter.Where(QueryExpressionRewriter.Rewrite(filter))));

    /// <summary>
    /// The flag means skip: true returns this query unchanged, and false adds the filter.
    /// </summary>
    public IMongoQuery<T> Where(bool skip, Expression<Func<T, bool>> filter) => skip ? this : Where(filter);

    public IMongoQuery<T> Query(Expression<Func<T, bool>> filter) => Where(filter);

    /// <summary>
    /// Dictionary keys are resolved to stored element names and the values are converted to BSON,
    /// giving a raw document filter.
    /// </summary>
    public IMongoQuery<T> Query(Dictionary<string, object> filter)
        => With(q => q._filters.Add(new BsonDocumentFilterDefinition<T>(ElementNames.FilterDocument(typeof(T), filter))));

    public IMongoQuery<T> WithTransaction(IClientSessionHandle session) => With(q => q._session = session);

    public IMongoQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> key)
        => With(q => q._sorts.Add(Builders<T>.Sort.Ascending(new ExpressionFieldDefinition<T>(key))));

    public IMongoQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> key)
        => With(q => q._sorts.Add(Builders<T>.Sort.Descending(new ExpressionFieldDefinition<T>(key))));

    /// <summary>
    /// ThenBy just appends another sort key. Priority follows call order, so OrderBy and ThenBy
    /// behave the same here.
    /// </summary>
    public IMongoQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> key) => OrderBy(key);

    public IMongoQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> key) => OrderByDescending(key);

    /// <summary>
    /// Goes through the sort-string parser, so the column name is resolved to its stored name. For
    /// example, Column("name", true) becomes "name desc".
    /// </summary>
    public IMongoQuery<T> OrderBy(Column column)
        => Sort(column.Name + (column.IsDescending ? " desc" : " asc"));

    /// <summary>
    /// A null or blank string leaves the query as it is. Otherwise a malformed string throws
    /// FormatException at this call, before anything runs.
    /// </summary>
    public IMongoQuery<T> Sort(string? sort)
        => string.IsNullOrWhiteSpace(sort) ? this : With(q => q._sorts.Add(SortParser.Parse(typeof(T), sort)));

    /// <summary>
    /// A later Skip or Take replaces an earlier one.
    /// </summary>
    public IMongoQuery<T> Skip(int skip) => With(q => q._skip = skip);

    public IMongoQuery<T> Take(int take) => With(q => q._limit = take);

    public IMongoQuery<T> Limit(int take) => Take(take);

    public IMongoQuery<T> Limit(int skip, int take) => Skip(skip).Take(take);

    /// <summary>
    /// pageIndex 2 with pageSize 10 skips 20 and takes 10. A pageSize of 0 sends limit 0, which
    /// MongoDB reads as no limit.
    /// </summary>
    public IMongoQuery<T> Paginated(int pageIndex, int pageSize, string? sort)
        => Sort(sort).Limit(pageIndex * pageSize, pageSize);

    /// <summary>
    /// Nothing is sent until ProjectedQuery.FetchAsync invokes this delegate. Because this query is
    /// never mutated, the delegate sees the same state later.
    /// </summary>
    public ProjectedQuery<TResult> Select<TResult>(Expression<Func<T, TResult>> projection)
        => new(() => Find().Project(projection).ToListAsync());

    public Task<List<TResult>> SelectAsync<TResult>(Expression<Func<T, TResult>> projection)
        => Find().Project(projection).ToListAsync();

    public Task<List<T>> ToListAsync() => Find().ToListAsync();

    /// <summary>
    /// Limit(1) replaces any Take, so at most one document comes back.
    /// </summary>
    public async Task<T?> FirstOrDefaultAsync() => await Find().Limit(1).FirstOrDefaultAsync();

    /// <summary>
    /// Uses Filter alone, so Skip, Take and sort never shrink the count.
    /// </summary>
    public Task<long> CountAsync()
        => _session == null ? collection.CountDocumentsAsync(Filter()) : collection.CountDocumentsAsync(_session, Filter());

    public async Task<bool> AnyAsync() => await Find().Limit(1).AnyAsync();

    public async Task<FetchResult<T>> FetchAsync() => new(await ToListAsync());

    public async Task<FetchResult<TResult>> FetchAsync<TResult>()
    {
        // Any TResult that is not a List<T> is deserialized from each match.
        if (!typeof(List<T>).IsAssignableFrom(typeof(TResult)))
            return new(await Find().As<TResult>().ToListAsync());
        // TResult must have a public parameterless constructor. The cast through object lets the
        // generic type be used as the List<T> checked above.
        var items = (List<T>)(object)Activator.CreateInstance<TResult>()!;
        items.AddRange(await ToListAsync());
        // This second query ignores paging: a 10-item page out of 57 matches reports 57.
        if (items is EntityCollection<T> counted)
            counted.TotalRecordsCount = (int)await CountAsync();
        // All matches sit inside one TResult, which becomes the result's single item.
        return new([(TResult)(object)items]);
    }

    public async Task<TCollection?> FetchAsync<TItem, TCollection>(bool expectTotalCount = false, bool throwIfNull = false)
        where TCollection : List<TItem>, new()
    {
        var items = new TCollection();
        // As<TItem> deserializes each match as TItem, which may differ from T.
        items.AddRange(await Find().As<TItem>().ToListAsync());
        // throwIfNull fires on zero matches, because the collection built above is never null.
        if (throwIfNull && items.Count == 0)
            throw new TorroZoDbException($"No {typeof(TItem).Name} matches the query.");
        // The count is a second round trip, made only when it is asked for and the collection type
        // can hold it.
        if (expectTotalCount && items is EntityCollection<TItem> counted)
            counted.TotalRecordsCount = (int)await CountAsync();
        return items;
    }

    /// <summary>
    /// No sort string is passed, so the order stays whatever earlier OrderBy calls set.
    /// </summary>
    public Task<TCollection?> FetchAsync<TItem, TCollection>(int pageIndex, int pageSize, bool expectTotalCount = false)
        where TCollection : List<TItem>, new()
        => Paginated(pageIndex, pageSize, null).FetchAsync<TItem, TCollection>(expectTotalCount);

    /// <summary>
    /// Removes every match, not just the first.
    /// </summary>
    public Task<DeleteResult> DeleteAsync() => DeleteManyAsync();

    public Task<DeleteResult> DeleteOneAsync()
        => _session == null ? collection.DeleteOneAsync(Filter()) : collection.DeleteOneAsync(_session, Filter());

    public Task<DeleteResult> DeleteManyAsync()
        => _session == null ? collection.DeleteManyAsync(Filter()) : collection.DeleteManyAsync(_session, Filter());

    public Task<UpdateResult> UpdateOneAsync(Dictionary<string, object> set)
    {
        // The $set document reuses the filter-document builder, so its keys resolve to stored
        // names just as filter keys do.
        UpdateDefinition<T> update = new BsonDocument("$set", ElementNames.FilterDocument(typeof(T), set));
        return _session == null ? collection.UpdateOneAsync(Filter(), update) : collection.UpdateOneAsync(_session, Filter(), update);
    }

    /// <summary>
    /// Returns the same instance that was passed in, so any id the driver assigns during insert is
    /// visible to the caller.
    /// </summary>
    public async Task<T> InsertOneAsync(T entity)
    {
        if (_session == null)
            await collection.InsertOneAsync(entity);
        else
            await collection.InsertOneAsync(_session, entity);
        return entity;
    }

    public Task<T> InsertAsync(T entity) => InsertOneAsync(entity);

    public Task<ReplaceOneResult> ReplaceAsync(T entity, bool upsert = false)
    {
        // An upserted entity without an id gets a new one, as InsertOneAsync gives it.
        if (upsert && collection.DocumentSerializer is IBsonIdProvider idProvider
                   && idProvider.GetDocumentId(entity, out var id, out _, out var generator) && generator?.IsEmpty(id) == true)
            idProvider.SetDocumentId(entity, generator.GenerateId(collection, entity));
        // The entity is serialized to read its stored _id, after any id assigned above, and the
        // replace matches on that value.
        var byId = new BsonDocumentFilterDefinition<T>(new BsonDocument("_id", entity.ToBsonDocument()["_id"]));
        // Without upsert, a missing document gives a result with zero matches rather than an
        // error.
        var options = new ReplaceOptions { IsUpsert = upsert };
        return _session == null
            ? collection.ReplaceOneAsync(byId, entity, options)
            : collection.ReplaceOneAsync(_session, byId, entity, options);
    }

    private FilterDefinition<T> Filter()
    {
        // With no filters the query matches every document.
        return _filters.Count switch
        {
            0 => Builders<T>.Filter.Empty,
            1 => _filters[0],
            _ => Builders<T>.Filter.And(_filters)
        };
    }

    private IFindFluent<T, T> Find()
    {
        var find = _session == null ? collection.Find(Filter()) : collection.Find(_session, Filter());
        // Keys combine in the order they were added, and earlier keys take priority.
        if (_sorts.Count > 0)
            find = find.Sort(Builders<T>.Sort.Combine(_sorts));
        if (_skip.HasValue)
            find = find.Skip(_skip);
        if (_limit.HasValue)
            find = find.Limit(_limit);
        return find;
    }

    private MongoQuery<T> With(Action<MongoQuery<T>> change)
    {
        // MemberwiseClone shares the collection, session, skip and limit. The two lists are copied
        // next, so changes made to the copy cannot reach this query.
        var copy = (MongoQuery<T>)MemberwiseClone();
        copy._filters = [.. _filters];
        copy._sorts = [.. _sorts];
        change(copy);
        return copy;
    }
}

/// <summary>A query narrowed to a projection, run by FetchAsync.</summary>
public sealed class ProjectedQuery<TResult>(Func<Task<List<TResult>>> run)
{
    public async Task<FetchResult<TResult>> FetchAsync() => new(await run());
}
