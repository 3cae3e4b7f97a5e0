using System.Collections.Concurrent;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Global;

namespace TorroZo.Restme.MongoDb.DB;

/// <summary>
/// The database of an OeCore: typed collections, named queries (one partial file per area) and
/// transactions. One MongoClient is kept per connection string.
/// </summary>
public partial class DbCentre : IDisposable
{
    private static readonly ConcurrentDictionary<string, MongoClient> Clients = new();
    private readonly MongoClient _client;

    public DbCentre(OeCore oeCore)
    {
        _client = Clients.GetOrAdd(oeCore.MongoUrl, url => new MongoClient(url));
        Database = _client.GetDatabase(oeCore.MongoDatabaseName);
    }

    private IMongoDatabase Database { get; }

    /// <summary>The collection of T: named by its collection attribute, else its lower-cased class name.</summary>
    public IMongoCollection<T> GetCollection<T>(string? name = null)
        => Database.GetCollection<T>(name ?? CollectionName(typeof(T)));

    public IMongoCollection<BsonDocument> GetBsonCollection(string name) => Database.GetCollection<BsonDocument>(name);

    /// <summary>Starts a session with an open transaction; CommitAsync commits it, Dispose ends it.</summary>
    public async Task<DbTransaction> GetDbTransactionAsync()
    {
        var session = await _client.StartSessionAsync();
        session.StartTransaction();
        return new DbTransaction(session);
    }

    public static string CollectionName(Type type)
    {
        var name = type.GetCustomAttribute<RestmeDbCollectionAttribute>()?.CollectionName
                   ?? type.GetCustomAttribute<DbCollectionAttribute>()?.CollectionName;
        if (!string.IsNullOrEmpty(name))
            return name;
        var typeName = type.Name;
        var backtick = typeName.IndexOf('`');
        if (backtick < 0)
            return typeName.ToLowerInvariant();
        // A generic entity is stored per type argument: Tag<BrandData> in tag_branddata.
        return string.Join('_', type.GetGenericArguments().Select(a => a.Name).Prepend(typeName[..backtick])).ToLowerInvariant();
    }

    private IMongoQuery<T> Query<T>() => new MongoQuery<T>(GetCollection<T>());

    public void Dispose()
    {
        // The client is shared and stays open for the life of the process.
    }
}

/// <summary>A session with an open transaction.</summary>
public sealed class DbTransaction(IClientSessionHandle session) : IDisposable
{
    public IClientSessionHandle Session { get; } = session;

    public Task CommitAsync() => Session.CommitTransactionAsync();

    public void Dispose() => Session.Dispose();
}
