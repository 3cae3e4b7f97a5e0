using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;
using TorroZo.Data.Repositories.MongoDB;

namespace TorroZo.Common.Global;

/// <summary>
/// The service's core: settings from the environment, logging and an in-process cache. Its
/// start registers the storage conventions and the id serializer once, before any class map is
/// built.
/// </summary>
public partial class OeCore
{
    private static readonly Lazy<OeCore> DefaultInstance = new(() => new OeCore());
    private static readonly MemoryCache Cache = new(new MemoryCacheOptions());

    static OeCore()
    {
        ConventionRegistry.Register("RestmeDb", new ConventionPack { new RestmeDbAttributeConvention() }, _ => true);
        TorroZoObjectIdSerializerProvider.RegisterSerializer();
        BsonSerializer.RegisterIdGenerator(typeof(RestmeObjectId), new RestmeObjectIdGenerator());
        BsonTypeMapper.RegisterCustomTypeMapper(typeof(RestmeObjectId), new TorroZo.Data.Bson.RestmeObjectIdTypeMapper());
        BsonSerializer.RegisterSerializer(new GuidSerializer(GuidRepresentation.Standard));
    }

    public OeCore()
    {
        MongoUrl = Setting("TORROZO_MONGO_URL") ?? "mongodb://127.0.0.1:27017";
        MongoDatabaseName = Setting("TORROZO_MONGO_DB") ?? "torrozo";
        ElasticSearchUri = Setting("TORROZO_ELASTIC_URL") ?? "";
        ElasticSearchAuthUser = Setting("TORROZO_ELASTIC_USER") ?? "";
        ElasticSearchAuthSecret = Setting("TORROZO_ELASTIC_SECRET") ?? "";
    }

    public OeCore(string mongoUrl, string mongoDatabaseName) : this()
    {
        MongoUrl = mongoUrl;
        MongoDatabaseName = mongoDatabaseName;
    }

    public static OeCore InstanceDefault => DefaultInstance.Value;

    /// <summary>Where LogError and LogInformation write; nothing until a host sets it.</summary>
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>Settable so a host (or a test) can point the default instance elsewhere before its repositories are built.</summary>
    public string MongoUrl { get; set; }
    public string MongoDatabaseName { get; set; }
    public bool ElasticSearchEnabled => ElasticSearchUri.Length > 0;
    public string ElasticSearchUri { get; set; }
    public string ElasticSearchAuthUser { get; set; }
    public string ElasticSearchAuthSecret { get; set; }

    public static void LogError(string message) => Logger.LogError("{Message}", message);

    public static void LogError(string message, Exception exception) => Logger.LogError(exception, "{Message}", message);

    public static void LogInformation(string message) => Logger.LogInformation("{Message}", message);

    /// <summary>
    /// Returns the cached value for the key, else what the fallback gives; the fallback caches
    /// what it should through CachemeAsync, with its own lifetime.
    /// </summary>
    public async Task<T> FindmeAsync<T>(string key, Func<Task<T>> fallback)
        => Cache.TryGetValue(key, out var cached) && cached is T hit ? hit : await fallback();

    /// <summary>Caches a value under the key; a null value (or no time to live) removes the entry.</summary>
    public Task CachemeAsync(string key, object? value, int ttlSeconds)
    {
        if (value == null || ttlSeconds <= 0)
            Cache.Remove(key);
        else
            Cache.Set(key, value, TimeSpan.FromSeconds(ttlSeconds));
        return Task.CompletedTask;
    }

    private static string? Setting(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}

/// <summary>FindmeAsync for the callers that name its fallback a factory.</summary>
public static class OeCoreCacheExtensions
{
    public static Task<T> FindmeAsync<T>(this OeCore core, string key, Func<Task<T>> factory)
        => core.FindmeAsync(key, fallback: factory);
}

/// <summary>Gives an entity a new id when it is inserted without one.</summary>
public class RestmeObjectIdGenerator : IIdGenerator
{
    public object GenerateId(object container, object document) => RestmeObjectId.NewId();

    public bool IsEmpty(object id) => id is not RestmeObjectId value || value.IsEmpty;
}
