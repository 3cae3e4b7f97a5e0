using System.Reflection;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Global;

namespace TorroZo.Data.Repositories.Restme;

/// <summary>
/// Repository over the document database that never throws to its callers: each public method logs
/// the failure and returns null, false or an empty list instead.
/// </summary>
public class DataPopulationRepository : DataRepository
{
    private readonly ILogger<DataPopulationRepository> _logger;

    public DataPopulationRepository(OeCore                        oeCore,
                                    ILogger<DataPopulationRepository> logger)
        : base(oeCore)
    {
        _logger = logger;
    }

    /// <summary>
    /// Fetches a denormalized record from the specified collection using the provided field name and key value.
    /// Uses generic approach to work with any entity type without schema dependencies.
    /// </summary>
    /// <param name="collectionName">The name of the collection to fetch from</param>
    /// <param name="fieldName">The field name to filter by</param>
    /// <param name="keyValue">The value to match against</param>
    /// <returns>A dictionary representing the record's key-value pairs, or null if not found</returns>
    public async Task<Dictionary<string, object?>?> FetchDenormalizedRecordAsync(
        string collectionName,
        string fieldName,
        object keyValue)
    {
        try
        {
            var collection = DbCentre.GetBsonCollection(collectionName);
            // Build a filter where the specified field equals the provided keyValue
            var filter = Builders<BsonDocument>.Filter.Eq(fieldName, keyValue);
            // Only the first match is used. With no sort the choice among duplicates is up to the
            // server.
            var record = await collection.Find(filter).FirstOrDefaultAsync();
            if (record == null)
            {
                return null;
            }

            // Convert BsonDocument to Dictionary<string, object?>
            var result = new Dictionary<string, object?>();
            
            foreach (var element in record.Elements)
            {
                // MapToDotNetValue turns BSON values into plain .NET values such as string, int,
                // DateTime or nested dictionaries. If a document repeats an element name, the
                // indexer keeps the last value.
                result[element.Name] = BsonTypeMapper.MapToDotNetValue(element.Value);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error fetching denormalized record from collection {CollectionName} with key {KeyValue} using field {FieldName}",
                collectionName, keyValue, fieldName);
            // Null here means the same as not found, so callers cannot tell a failure from a
            // missing record.
            return null;
        }
    }

    /// <summary>
    /// Gets a typed entity by its ID using generics - works with any entity type
    /// </summary>
    public async Task<T?> GetEntityByIdAsync<T>(string entityId) where T : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<T>();
            var collection = DbCentre.GetCollection<T>(collectionName);
            
            var filter = CreateIdFilter<T>(entityId);
            return await collection.Find(filter).FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Error fetching entity {EntityType} with ID {EntityId}", 
                typeof(T).Name, entityId);
            // For entity classes default(T) is null, so an error and a missing record look the
            // same to callers.
            return default(T);
        }
    }

 
    /// <summary>
    /// Updates a single entity using generics
    /// </summary>
    public async Task<bool> UpdateEntityAsync<T>(T entity) where T : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<T>();
            var collection = DbCentre.GetCollection<T>(collectionName);
            
            var result = await collection.ReplaceOneAsync(
                Builders<T>.Filter.Eq(e => e.Id, entity.Id),
                entity);
            
            // ReplaceOne without upsert never inserts. True means a document with this Id existed,
            // even if its contents were already identical. False covers both a missing document
            // and an error.
            return result.MatchedCount > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Error updating entity {EntityType} with ID {EntityId}", 
                typeof(T).Name, entity.Id);
            return false;
        }
    }

    /// <summary>
    /// Gets multiple entities by their IDs
    /// </summary>
    public async Task<List<T>> GetEntitiesByIdsAsync<T>(IEnumerable<string> entityIds) where T : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<T>();
            var collection = DbCentre.GetCollection<T>(collectionName);
            
            // Convert string IDs to the proper ID type for the entity
            var properIds = ConvertIdsToPropertyType<T>(entityIds);
            var filter = Builders<T>.Filter.In(e => e.Id, properIds);
            
            return await collection.Find(filter).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Error fetching entities {EntityType} with IDs {EntityIds}", 
                typeof(T).Name,
                string.Join(", ", entityIds));
            return new List<T>();
        }
    }

    /// <summary>
    /// Executes a dynamic query against a collection using a BsonDocument filter
    /// </summary>
    public async Task<List<BsonDocument>> ExecuteQueryAsync(string collectionName, string queryJson, string? sortJson = null, int limit = -1)
    {
        try
        {
            var collection = DbCentre.GetBsonCollection(collectionName);

            // Parse the query JSON into a filter (converted to filter definition)
            var filter = new BsonDocumentFilterDefinition<BsonDocument>(BsonDocument.Parse(queryJson));

            // This builds the fluent find without running it. Sort and Limit only shape the query
            // until ToListAsync runs it.
            var find = collection.Find(filter);

            // Add sorting if provided
            if (!string.IsNullOrWhiteSpace(sortJson))
            {
                var sortDocument = new BsonDocumentSortDefinition<BsonDocument>(BsonDocument.Parse(sortJson));
                find = find.Sort(sortDocument);
            }

            // Add limit if specified
            if (limit > 0)
            {
                find = find.Limit(limit);
            }

            var results = await find.ToListAsync();

            _logger.LogDebug("Executed query on collection {CollectionName}: {Query}, Sort: {Sort}, Limit: {Limit}, Results: {Count}",
                collectionName, queryJson, sortJson ?? "none", limit, results.Count);

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing query on collection {CollectionName}: {Query}",
                collectionName, queryJson);
            // An empty list means either no matches or a failure. Only the log tells them apart.
            return new List<BsonDocument>();
        }
    }


    /// <summary>
    /// Gets the collection name for a given entity type: the one DbCentre stores it in
    /// </summary>
    private string GetCollectionName<T>() where T : BaseEntity
    {
        // A collection attribute's name wins. Otherwise the class name is lower-cased without
        // separators, e.g. CustomerOrder maps to "customerorder", and Tag<BrandData> to "tag_branddata".
        return DbCentre.CollectionName(typeof(T));
    }

    /// <summary>
    /// Creates a proper filter for ID lookup - handles both DbObjectId and MongoDB Built-in ObjectId
    /// </summary>
    private FilterDefinition<T> CreateIdFilter<T>(string entityId) where T : BaseEntity
    {
        try
        {
            // Convert the string ID to the proper type that matches BaseEntity.Id
            var properIdValue = ConvertIdToPropertyType<T>(entityId);
            
            return Builders<T>.Filter.Eq(e => e.Id, properIdValue);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, 
                "Failed to convert entity ID {EntityId} to proper type for {EntityType}, falling back to string comparison", 
                entityId, typeof(T).Name);
            // Fallback - but this will likely fail due to type mismatch
            return Builders<T>.Filter.Eq("_id", entityId);
        }
    }
    
    /// <summary>
    /// Converts a string ID to the appropriate type based on the Id property type of the entity
    /// </summary>
    private object? ConvertIdToPropertyType<T>(string entityId) where T : BaseEntity
    {
        var idProperty = typeof(T).GetProperty(nameof(BaseEntity.Id));
        if (idProperty == null)
        {
            // Thrown rather than returned, so CreateIdFilter switches to its string filter and
            // GetEntitiesByIdsAsync returns an empty list.
            throw new InvalidOperationException($"Entity type {typeof(T).Name} does not have an Id property");
        }
        
        var idType = idProperty.PropertyType;
        
        // Handle different ID types
        if (idType == typeof(DbObjectId))
        {
            return new DbObjectId(entityId);
        }
        else if (idType == typeof(ObjectId))
        {
            return ObjectId.Parse(entityId);
        }
        else if (idType == typeof(string))
        {
            return entityId;
        }
        else if (idType == typeof(Guid))
        {
            return Guid.Parse(entityId);
        }
        // Handle nullable types
        else if (idType == typeof(DbObjectId?))
        {
            return new DbObjectId(entityId);
        }
        else if (idType == typeof(ObjectId?))
        {
            return ObjectId.Parse(entityId);
        }
        else if (idType == typeof(Guid?))
        {
            return Guid.Parse(entityId);
        }
        
        // For other types, try to convert using Convert.ChangeType
        try
        {
            // Handles simple convertible types, e.g. "42" becomes the int 42 for an int Id. Any
            // failure is rewrapped with the type names for logging.
            return Convert.ChangeType(entityId, idType);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Cannot convert string '{entityId}' to type {idType.Name} for entity {typeof(T).Name}", ex);
        }
    }
    
    /// <summary>
    /// Converts a collection of string IDs to the appropriate type based on the Id property type of the entity
    /// </summary>
    private IEnumerable<object?> ConvertIdsToPropertyType<T>(IEnumerable<string> entityIds) where T : BaseEntity
    {
        // Select is lazy, so each ID is converted only when the driver enumerates the sequence
        // while building the In filter. A bad ID throws inside the caller's try block, and the
        // whole call returns an empty list rather than the valid matches.
        return entityIds.Select(id => ConvertIdToPropertyType<T>(id));
    }

    /// <summary>
    /// Executes a dynamic query against a collection using a BsonDocument directly
    /// </summary>
    public async Task<List<BsonDocument>> ExecuteQueryAsync(string collectionName, BsonDocument queryDocument, string? sortJson = null, int limit = -1)
    {
        try
        {
            var collection = DbCentre.GetBsonCollection(collectionName);
            
            // Use the BsonDocument directly as a filter (converted to filter definition)
            var filter = new BsonDocumentFilterDefinition<BsonDocument>(queryDocument);
            
            var find = collection.Find(filter);
            
            // Add sorting if provided
            if (!string.IsNullOrWhiteSpace(sortJson))
            {
                var sortDocument = new BsonDocumentSortDefinition<BsonDocument>(BsonDocument.Parse(sortJson));
                find = find.Sort(sortDocument);
            }
            
            // Add limit if specified
            if (limit > 0)
            {
                find = find.Limit(limit);
            }
            
            var results = await find.ToListAsync();
            
            // ToJson serialises the filter only for logging, and that work is done whether or not
            // debug logging is on.
            _logger.LogDebug("Executed query on collection {CollectionName}: {Query}, Sort: {Sort}, Limit: {Limit}, Results: {Count}", 
                collectionName, queryDocument.ToJson(), sortJson ?? "none", limit, results.Count);
                
            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing query on collection {CollectionName}: {Query}", 
                collectionName, queryDocument.ToJson());
            // As with the string overload, an error gives an empty list, the same result as no
            // matches.
            return new List<BsonDocument>();
        }
    }
}
