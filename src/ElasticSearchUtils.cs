using System.Net.Security;
using Elasticsearch.Net;
using Nest;
using Newtonsoft.Json.Linq;
using TorroZo.Common;

namespace TorroZo.Data.Repositories
{
    /// <summary>
    /// Static helpers that treat the search cluster as a cache in front of a slower source. One
    /// client is shared by every caller for the life of the process, until ClearClient drops it.
    /// </summary>
    public static class ElasticSearchUtils
    {
        private static ElasticClient _elasticSearchClient;
        private static readonly object _clientLock = new object();

        /// <summary>
        /// Gets ElasticSearch client instance synchronously using thread-safe double-check locking pattern
        /// </summary>
        /// <returns>ElasticSearch client or null if not configured</returns>
        private static ElasticClient GetElasticSearchClient()
        {
            // This check runs without the lock, so once the client is built, later calls never
            // block.
            if (_elasticSearchClient != null)
                return _elasticSearchClient;

            lock (_clientLock)
            {
                // Double-check locking pattern
                if (_elasticSearchClient != null)
                    return _elasticSearchClient;

                // The not-configured case returns null without storing anything. Each call checks
                // the settings again, so a client is built as soon as search is enabled.
                var core = OeCore.InstanceDefault;

                if (core == null || !core.ElasticSearchEnabled || string.IsNullOrEmpty(core.ElasticSearchUri))
                {
                    return null;
                }

                try
                {
                    // Only a successful build is stored. After a failure the field stays null and
                    // the next call tries again. The default index is taken from typeof(object),
                    // so it is "object".
                    _elasticSearchClient = new ElasticClient(new ConnectionSettings(
                            connectionPool: new SingleNodeConnectionPool(new Uri(core.ElasticSearchUri)))
                        .DisableDirectStreaming() // This enables request/response inspection
                        .BasicAuthentication(core.ElasticSearchAuthUser,
                            core.ElasticSearchAuthSecret)
                        .ServerCertificateValidationCallback((o, cert, chain, errors) => errors == SslPolicyErrors.None)
                        .EnableApiVersioningHeader()
                        .DefaultIndex(GetDefaultIndexName<object>()));

                    return _elasticSearchClient;
                }
                catch (Exception ex)
                {
                    OeCore.LogError($"Failed to initialize ElasticSearch client: {ex.Message}", ex);
                    return null;
                }
            }
        }

        // Helper method to get default index name from type
        private static string GetDefaultIndexName<T>()
        {
            // Use type name in lowercase as the default index name
            return typeof(T).Name.ToLowerInvariant();
        }

        // Helper method to check if an index exists
        private static async Task<bool> IndexExistsAsync(string indexName)
        {
            var client = GetElasticSearchClient();
            if (client == null)
                return false;

            // Any failure, such as a lost connection, reports the index as missing, which makes
            // EnsureIndexExistsAsync try to create it.
            try
            {
                var existsResponse = await client.Indices.ExistsAsync(indexName);
                return existsResponse.Exists;
            }
            catch (Exception ex)
            {
                OeCore.LogError($"Error checking if index '{indexName}' exists: {ex.Message}", ex);
                return false;
            }
        }

        // Helper method to create an index with settings and mappings
        private static async Task<bool> CreateIndexAsync(string indexName, Type type = null)
        {
            var client = GetElasticSearchClient();
            if (client == null)
                return false;

            // One shard and no replicas means the index holds a single copy of its data, which
            // suits a one-node cluster.
            try
            {
                // Create index with basic settings
                var createIndexDescriptor = new CreateIndexDescriptor(indexName)
                    .Settings(s => s
                        .NumberOfShards(1)
                        .NumberOfReplicas(0)
                        .Analysis(a => a
                            .Analyzers(an => an
                                .Standard("standard", c => c)
                            )
                        ));

                // Add mapping based on type if provided
                if (type != null)
                {
                    // AutoMap builds field mappings from the public properties of the given type.
                    // Without a type, the cluster infers mappings from the first documents
                    // written.
                    createIndexDescriptor.Map(m => m.AutoMap(type)
                        .Properties(p => p
                            .Text(t => t.Name("_all"))
                        ));
                }

                var createResponse = await client.Indices.CreateAsync(createIndexDescriptor);

                // A rejected create, such as for an index that already exists, is logged and
                // reported as false rather than thrown.
                if (createResponse.IsValid)
                {
                    OeCore.LogInformation($"Successfully created index '{indexName}'");
                    return true;
                }
                else
                {
                    OeCore.LogError(
                        $"Failed to create index '{indexName}': {createResponse.DebugInformation}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                OeCore.LogError($"Error creating index '{indexName}': {ex.Message}", ex);
                return false;
            }
        }

        // Helper method to ensure index exists before operations
        private static async Task<bool> EnsureIndexExistsAsync(string indexName, Type type = null)
        {
            // Check if index exists
            if (await IndexExistsAsync(indexName))
                return true;

            // The existence check and the create are separate calls, so a create rejected because
            // another caller created the index meanwhile is followed by a second existence check.
            OeCore.LogInformation($"Index '{indexName}' does not exist, creating it...");
            return await CreateIndexAsync(indexName, type) || await IndexExistsAsync(indexName);
        }

        // Method to clear the cached client (useful for testing or reconfiguration)
        public static void ClearClient()
        {
            // The next use rebuilds the client from whatever settings are current at that time.
            lock (_clientLock)
            {
                _elasticSearchClient = null;
            }
        }

        /// <summary>
        /// Looks up one cached item with an SQL query. The refresh action is the fallback source.
        /// It runs when the cluster is unavailable, the query fails, nothing matches, or anything
        /// throws. Only when nothing matched is its result written back to the cache. Returns null
        /// when every path fails.
        /// </summary>
        public static async Task<T> FindmeAsync<T>(string sqlQuery,
            Func<T, Task<bool>> additionalValidation = null, Func<Task<T>> refreshAction = null, string indexName = null) where T : class
        {
            // This check comes before the client lookup, so an empty query throws even when search
            // is disabled.
            if (string.IsNullOrEmpty(sqlQuery))
                throw new ArgumentException("SQL query cannot be null or empty", nameof(sqlQuery));

            var client = GetElasticSearchClient();
            if (client == null)
            {
                // With no client there is nowhere to cache, so the refreshed value is returned as
                // it is.
                if (refreshAction != null)
                {
                    try
                    {
                        return await refreshAction();
                    }
                    catch (Exception ex)
                    {
                        OeCore.LogError($"Refresh action failed when ElasticSearch is unavailable: {ex.Message}",
                            ex);
                    }
                }

                return null;
            }

            // Use provided index name or get default based on type
            var targetIndexName = indexName ?? GetDefaultIndexName<T>();

            // Ensure index exists before querying
            if (!await EnsureIndexExistsAsync(targetIndexName, typeof(T)))
            {
                // The refresh action is not tried here. If the index check or create fails, the
                // result is null even when a refresh action was supplied.
                OeCore.LogError($"Failed to ensure index '{targetIndexName}' exists for querying");
                return null;
            }

            try
            {
                // Construct the SQL query in ElasticSearch's SQL format
                var query = new
                {
                    query = sqlQuery,
                    // The first match is enough unless the rows are validated: then a page of
                    // ElasticSearch's default size, so the first row that passes can be found
                    fetch_size = additionalValidation == null ? 1 : 1000
                };

                // Execute SQL query using ElasticSearch's SQL API
                var response = await client.LowLevel.Sql.QueryAsync<StringResponse>(
                    PostData.Serializable(query));

                // A failed query may come from a bad statement or from a cluster error. In both
                // cases the refresh result is returned without being cached.
                if (!response.Success)
                {
                    OeCore.LogError($"ElasticSearch SQL query failed: {response.DebugInformation}");

                    // Execute refresh action if provided when query fails
                    if (refreshAction != null)
                    {
                        try
                        {
                            return await refreshAction();
                        }
                        catch (Exception ex)
                        {
                            OeCore.LogError($"Refresh action failed after ElasticSearch query failure: {ex.Message}",
                                ex);
                        }
                    }

                    return null;
                }

                // Parse the SQL response
                var results = ParseElasticSearchResponse<T>(response.Body);

                // Null and empty results are treated alike, so either one sends the caller to the
                // refresh action.
                if (results == null || !results.Any())
                {
                    // Execute refresh action if provided when no results found
                    if (refreshAction != null)
                    {
                        try
                        {
                            var refreshedData = await refreshAction();
                            // If refresh action returns data, cache it back to ElasticSearch
                            if (refreshedData != null)
                            {
                                // The index used for the read is passed on, so the write-back
                                // lands where the next lookup will search. CachemeAsync does not
                                // refresh the index, so an immediate repeat lookup may still find
                                // nothing.
                                await CachemeAsync(refreshedData, targetIndexName);
                            }

                            return refreshedData;
                        }
                        catch (Exception ex)
                        {
                            OeCore.LogError($"Refresh action failed when no results found: {ex.Message}", ex);
                        }
                    }

                    return null;
                }

                // Apply additional validation if provided
                if (additionalValidation != null)
                {
                    // Results are checked in order and the first one that passes wins. If none
                    // pass, the result is null and the refresh action is not run.
                    foreach (var result in results)
                    {
                        if (await additionalValidation(result))
                        {
                            return result;
                        }
                    }

                    return null;
                }

                // Return first match
                return results.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by additionalValidation, so those lead to
                // the refresh action.
                OeCore.LogError($"Error executing ElasticSearch query: {ex.Message}", ex);

                // Execute refresh action if provided when exception occurs
                if (refreshAction != null)
                {
                    try
                    {
                        return await refreshAction();
                    }
                    catch (Exception refreshEx)
                    {
                        OeCore.LogError($"Refresh action failed after ElasticSearch error: {refreshEx.Message}",
                            refreshEx);
                        return null;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Writes one object into the index, keyed by its Id property. Writing again with the same
        /// Id replaces the stored document. With no index name, the data goes to the index "object"
        /// whatever its type. Errors are logged, not thrown, except for invalid arguments.
        /// </summary>
        public static async Task CachemeAsync(object data, string indexName = null)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Check if the value is a primitive type and throw exception if it is
            if (data.GetType().IsPrimitive || data is string)
            {
                // Strings are rejected along with primitives because they have no Id to key on.
                throw new ArgumentException("Data must be a class object, not a primitive type", nameof(data));
            }

            var client = GetElasticSearchClient();
            if (client == null)
            {
                OeCore.LogError("Cannot cache data: ElasticSearch client is not available");
                return;
            }

            // Use provided index name or get default from type
            var targetIndexName = indexName ?? GetDefaultIndexName<object>();

            // Ensure index exists before caching
            if (!await EnsureIndexExistsAsync(targetIndexName, data.GetType()))
            {
                OeCore.LogError($"Failed to ensure index '{targetIndexName}' exists for caching");
                return;
            }

            try
            {
                // Get the Id property from the object using reflection
                var idProperty = data.GetType().GetProperty("Id");

                // The property name is matched exactly, so a property named "ID" or "id" is not
                // found.
                if (idProperty == null)
                {
                    OeCore.LogError($"Cannot cache object of type {data.GetType().Name}: No Id property found");
                    return;
                }

                var id = idProperty.GetValue(data);

                if (id == null)
                {
                    OeCore.LogError($"Cannot cache object of type {data.GetType().Name}: Id property is null");
                    return;
                }

                // The Id is turned into a string, so a numeric Id of 42 becomes document id "42".
                // Refresh.False returns without waiting for the document to become searchable.
                var indexResponse = await client.IndexAsync(data, idx => idx
                    .Index(targetIndexName)
                    .Id(id.ToString())
                    .Refresh(Refresh.False));

                if (!indexResponse.IsValid)
                {
                    OeCore.LogError($"Failed to cache data in ElasticSearch: {indexResponse.DebugInformation}");
                }
            }
            catch (Exception ex)
            {
                OeCore.LogError($"Error caching data in ElasticSearch: {ex.Message}", ex);
            }
        }

        private static List<T> ParseElasticSearchResponse<T>(string responseBody) where T : class
        {
            try
            {
                if (string.IsNullOrEmpty(responseBody))
                    return null;

                // The SQL endpoint answers with column descriptions and rows of values in the
                // same order; each row becomes a T by column name.
                var response = JObject.Parse(responseBody);
                var columns = response["columns"]?.Select(c => (string)c["name"]).ToList() ?? new List<string>();
                return (response["rows"] as JArray ?? new JArray())
                    .Select(row => new JObject(columns.Zip(row, (name, value) => new JProperty(name, value))).ToObject<T>())
                    .ToList();
            }
            catch (Exception ex)
            {
                OeCore.LogError($"Error parsing ElasticSearch response: {ex.Message}", ex);
                return null;
            }
        }
    }
}
