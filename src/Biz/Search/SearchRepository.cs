/*
 * Records, queries and summarizes search activity in MongoDB: raw search history entries,
 * prefix-matched suggestions and per-period trending-search summaries. Each write first lowercases
 * and trims the query text, so grouping, prefix matching and upsert lookups all compare the same
 * key. UpdateTrendingSearchesAsync ties the parts together: it aggregates history for a period,
 * scores each query group with CalculateTrendingScore and stores each one through
 * UpsertTrendingSearchAsync. Reads use LINQ over DbCentre queryables, while point updates, deletes
 * and aggregations use MongoDB driver builders and raw BSON pipelines.
 */
using DbLinq;
using TorroZo.Common.Biz.Search;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;
using MongoDB.Bson;
using MongoDB.Driver;

namespace TorroZo.Data.Repositories.Biz.Search
{
    public class SearchRepository : DataRepository
    {
        public SearchRepository(OeCore oeCore) : base(oeCore)
        {
        }

        #region Search History

        /// <summary>
        /// Track a new search query
        /// </summary>
        public async Task<SearchHistory> TrackSearchAsync(SearchHistory searchHistory)
        {
            // The stored key is lowercased and trimmed, so "  Red Shoes " becomes "red shoes"; the
            // aggregations in this class group on this field, not on Query.
            searchHistory.NormalizedQuery = searchHistory.Query.ToLowerInvariant().Trim();
            // Any timestamp the caller set is overwritten with the current UTC time, which the
            // date windows in the popularity and trending pipelines then filter on.
            searchHistory.SearchedOnUtc = DateTime.UtcNow;
            
            await DbCentre.GetCollection<SearchHistory>()
                .InsertOneAsync(searchHistory);
            
            return searchHistory;
        }

        /// <summary>
        /// Update search result click tracking
        /// </summary>
        public async Task<bool> UpdateSearchClickAsync(DbObjectId searchHistoryId, DbObjectId? clickedProductId)
        {
            var collection = DbCentre.GetCollection<SearchHistory>();
            var filter = global::MongoDB.Driver.Builders<SearchHistory>.Filter.Eq(s => s.Id, searchHistoryId);
            var update = global::MongoDB.Driver.Builders<SearchHistory>.Update
                .Set(s => s.ResultClicked, true)
                .Set(s => s.ClickedProductId, clickedProductId);
            
            var result = await collection.UpdateOneAsync(filter, update);
            // ModifiedCount is zero both when no document has the id and when the document already
            // held ResultClicked true with the same product id, so false does not by itself mean
            // "not found".
            return result.ModifiedCount > 0;
        }

        /// <summary>
        /// Get customer's recent searches
        /// </summary>
        public async Task<List<SearchHistory>> GetCustomerSearchHistoryAsync(DbObjectId customerId, DbObjectId merchantId, int limit = 20)
        {
            // Returns the newest entries first, at most limit of them, for one customer within one
            // merchant.
            return await DbCentre.SearchHistory
                .Where(s => s.CustomerId == customerId && s.OwnerMerchantId == merchantId)
                .OrderByDescending(s => s.SearchedOnUtc)
                .Take(limit)
                .ToListAsync();
        }

        /// <summary>
        /// Get popular search queries
        /// </summary>
        public async Task<List<(string Query, int Count)>> GetPopularQueriesAsync(DbObjectId merchantId, DateTime? since = null, int limit = 10)
        {
            // With no since value, the window is the last seven days counted back from the current
            // UTC time.
            var sinceDate = since ?? DateTime.UtcNow.AddDays(-7);
            
            // The pipeline matches this merchant's entries on or after sinceDate, counts entries
            // per normalized query, sorts by that count descending and keeps the top limit groups;
            // only count is sorted, so queries with equal counts have no set order among
            // themselves.
            var pipeline = new[]
            {
                new BsonDocument("$match", new BsonDocument
                {
                    { "ownerMerchantId", merchantId.ToBson() },
                    { "searchedOnUtc", new BsonDocument("$gte", sinceDate) }
                }),
                new BsonDocument("$group", new BsonDocument
                {
                    { "_id", "$normalizedQuery" },
                    { "count", new BsonDocument("$sum", 1) }
                }),
                new BsonDocument("$sort", new BsonDocument("count", -1)),
                new BsonDocument("$limit", limit)
            };

            var result = await DbCentre.GetCollection<SearchHistory>()
                .Aggregate<BsonDocument>(pipeline)
                .ToListAsync();

            // Each group document becomes a tuple of its _id (the normalized query) and its count.
            return result.Select(doc => 
                (doc["_id"].AsString, doc["count"].AsInt32)
            ).ToList();
        }

        #endregion

        #region Search Suggestions

        /// <summary>
        /// Get search suggestions based on prefix
        /// </summary>
        public async Task<List<SearchSuggestion>> GetSuggestionsAsync(string queryPrefix, DbObjectId merchantId, int limit = 10)
        {
            // The prefix is normalized the same way UpsertSuggestionAsync stores
            // NormalizedSuggestion, so "RED" and "red " find the same suggestions.
            var normalizedPrefix = queryPrefix.ToLowerInvariant().Trim();
            
            // Only active suggestions match; higher Priority wins first and UseCount breaks ties.
            return await DbCentre.SearchSuggestions
                .Where(s => s.OwnerMerchantId == merchantId && s.IsActive == true)
                .Where(s => s.NormalizedSuggestion.StartsWith(normalizedPrefix))
                .OrderByDescending(s => s.Priority)
                .ThenByDescending(s => s.UseCount)
                .Take(limit)
                .ToListAsync();
        }

        /// <summary>
        /// Create or update search suggestion
        /// </summary>
        public async Task<SearchSuggestion> UpsertSuggestionAsync(SearchSuggestion suggestion)
        {
            // Merchant, normalized text and Type together identify a suggestion, so the same text
            // may exist once per type.
            suggestion.NormalizedSuggestion = suggestion.Suggestion.ToLowerInvariant().Trim();
            suggestion.UpdatedOnUtc = DateTime.UtcNow;
            
            // Check if suggestion exists
            var existing = await DbCentre.SearchSuggestions
                .Where(s => s.OwnerMerchantId == suggestion.OwnerMerchantId)
                .Where(s => s.NormalizedSuggestion == suggestion.NormalizedSuggestion)
                .Where(s => s.Type == suggestion.Type)
                .FirstOrDefaultAsync();
            
            // On a match, the stored Id, CreatedOnUtc and UseCount are carried over, so a replace
            // never resets the counter that IncrementSuggestionUseAsync maintains; any UseCount
            // the caller supplied is discarded.
            if (existing != null)
            {
                // Update existing
                suggestion.Id = existing.Id;
                suggestion.CreatedOnUtc = existing.CreatedOnUtc;
                suggestion.UseCount = existing.UseCount;
                
                var collection = DbCentre.GetCollection<SearchSuggestion>();
                var filter = global::MongoDB.Driver.Builders<SearchSuggestion>.Filter.Eq(s => s.Id, suggestion.Id);
                // ReplaceOneAsync swaps in the whole caller object, so every other field takes the
                // caller's value, including defaults the caller left unset.
                await collection.ReplaceOneAsync(filter, suggestion);
                return suggestion;
            }
            else
            {
                // Create new
                suggestion.CreatedOnUtc = DateTime.UtcNow;
                // A new suggestion keeps whatever UseCount the caller supplied.
                await DbCentre.GetCollection<SearchSuggestion>().InsertOneAsync(suggestion);
                return suggestion;
            }
        }

        /// <summary>
        /// Increment suggestion use count
        /// </summary>
        public async Task<bool> IncrementSuggestionUseAsync(DbObjectId suggestionId)
        {
            var collection = DbCentre.GetCollection<SearchSuggestion>();
            var filter = global::MongoDB.Driver.Builders<SearchSuggestion>.Filter.Eq(s => s.Id, suggestionId);
            // The increment is applied on the server, so concurrent calls each add one without
            // reading the current value first.
            var update = global::MongoDB.Driver.Builders<SearchSuggestion>.Update
                .Inc(s => s.UseCount, 1)
                .Set(s => s.UpdatedOnUtc, DateTime.UtcNow);
            
            var result = await collection.UpdateOneAsync(filter, update);
            return result.ModifiedCount > 0;
        }

        /// <summary>
        /// Delete search suggestion
        /// </summary>
        public async Task<bool> DeleteSuggestionAsync(DbObjectId suggestionId, DbObjectId merchantId)
        {
            var collection = DbCentre.GetCollection<SearchSuggestion>();
            // Both the id and the owning merchant must match, so an id that belongs to another
            // merchant deletes nothing and returns false.
            var filter = global::MongoDB.Driver.Builders<SearchSuggestion>.Filter.And(
                global::MongoDB.Driver.Builders<SearchSuggestion>.Filter.Eq(s => s.Id, suggestionId),
                global::MongoDB.Driver.Builders<SearchSuggestion>.Filter.Eq(s => s.OwnerMerchantId, merchantId)
            );
            
            var result = await collection.DeleteOneAsync(filter);
            return result.DeletedCount > 0;
        }

        /// <summary>
        /// Get suggestions by type and merchant
        /// </summary>
        public async Task<(List<SearchSuggestion> Suggestions, int TotalCount)> GetSuggestionsByMerchantAsync(
            DbObjectId merchantId, 
            SearchSuggestionType? type = null, 
            bool? isActive = null,
            int page = 1, 
            int limit = 50)
        {
            var query = DbCentre.SearchSuggestions
                .Where(s => s.OwnerMerchantId == merchantId);
            
            if (type.HasValue)
                query = query.Where(s => s.Type == type.Value);
            
            if (isActive.HasValue)
                query = query.Where(s => s.IsActive == isActive.Value);
            
            // The total is counted with the same type and active filters but before paging, so it
            // reports all matching suggestions, not just one page.
            var totalCount = (int)await query.CountAsync();
            
            // Paging is one-based: page 3 with limit 50 skips 100 suggestions and returns the next
            // 50.
            var suggestions = await query
                .OrderByDescending(s => s.Priority)
                .ThenByDescending(s => s.UseCount)
                .Skip((page - 1) * limit)
                .Take(limit)
                .ToListAsync();
            
            return (suggestions, totalCount);
        }

        #endregion

        #region Trending Searches

        /// <summary>
        /// Get trending searches for a merchant
        /// </summary>
        public async Task<List<TrendingSearch>> GetTrendingSearchesAsync(DbObjectId merchantId, int limit = 10)
        {
            // Keeps summaries whose period ended within the last seven days, ranked by
            // TrendingScore.
            return await DbCentre.TrendingSearches
                .Where(t => t.OwnerMerchantId == merchantId)
                .Where(t => t.PeriodEnd >= DateTime.UtcNow.AddDays(-7)) // Recent trending only
                .OrderByDescending(t => t.TrendingScore)
                .Take(limit)
                .ToListAsync();
        }

        /// <summary>
        /// Create or update trending search data
        /// </summary>
        public async Task<TrendingSearch> UpsertTrendingSearchAsync(TrendingSearch trendingSearch)
        {
            // Normalizing here keeps the lookup key consistent with the group keys that
            // UpdateTrendingSearchesAsync passes in.
            trendingSearch.NormalizedQuery = trendingSearch.Query.ToLowerInvariant().Trim();
            trendingSearch.UpdatedOnUtc = DateTime.UtcNow;
            
            // Check if trending search exists for the same period
            var existing = await DbCentre.TrendingSearches
                .Where(t => t.OwnerMerchantId == trendingSearch.OwnerMerchantId)
                .Where(t => t.NormalizedQuery == trendingSearch.NormalizedQuery)
                .Where(t => t.PeriodStart == trendingSearch.PeriodStart)
                .FirstOrDefaultAsync();
            
            // Unlike suggestions, only the Id is carried over, so the new counts and score fully
            // replace the earlier summary for the same merchant, query and period start.
            if (existing != null)
            {
                // Update existing
                trendingSearch.Id = existing.Id;
                
                var collection = DbCentre.GetCollection<TrendingSearch>();
                var filter = global::MongoDB.Driver.Builders<TrendingSearch>.Filter.Eq(t => t.Id, trendingSearch.Id);
                await collection.ReplaceOneAsync(filter, trendingSearch);
                return trendingSearch;
            }
            else
            {
                // Create new
                await DbCentre.GetCollection<TrendingSearch>().InsertOneAsync(trendingSearch);
                return trendingSearch;
            }
        }

        /// <summary>
        /// Update trending searches based on recent search history
        /// </summary>
        public async Task UpdateTrendingSearchesAsync(DbObjectId merchantId, DateTime periodStart, DateTime periodEnd)
        {
            // The pipeline takes history from periodStart to periodEnd inclusive, groups by
            // normalized query, collects the distinct customer ids and counts clicked entries,
            // then projects the distinct count and click-through rate as a percentage. For
            // example, 8 searches with 2 clicks give 2 / 8 * 100 = 25. Groups with fewer than 3
            // searches are dropped, and the 50 largest by search count remain.
            var pipeline = new[]
            {
                new BsonDocument("$match", new BsonDocument
                {
                    { "ownerMerchantId", merchantId.ToBson() },
                    { "searchedOnUtc", new BsonDocument
                        {
                            { "$gte", periodStart },
                            { "$lte", periodEnd }
                        }
                    }
                }),
                new BsonDocument("$group", new BsonDocument
                {
                    { "_id", "$normalizedQuery" },
                    { "searchCount", new BsonDocument("$sum", 1) },
                    { "uniqueSearchers", new BsonDocument("$addToSet", "$customerId") },
                    { "clickedCount", new BsonDocument("$sum", new BsonDocument("$cond", new BsonArray { "$resultClicked", 1, 0 })) }
                }),
                new BsonDocument("$project", new BsonDocument
                {
                    { "query", "$_id" },
                    { "searchCount", 1 },
                    { "uniqueSearchers", new BsonDocument("$size", "$uniqueSearchers") },
                    { "clickThroughRate", new BsonDocument("$multiply", new BsonArray{ new BsonDocument("$divide", new BsonArray{ "$clickedCount", "$searchCount" }), 100 }) }
                }),
                new BsonDocument("$match", new BsonDocument("searchCount", new BsonDocument("$gte", 3))), // Only consider frequent searches
                new BsonDocument("$sort", new BsonDocument("searchCount", -1)),
                new BsonDocument("$limit", 50)
            };

            var results = await DbCentre.GetCollection<SearchHistory>()
                .Aggregate<BsonDocument>(pipeline)
                .ToListAsync();

            // Each result group is scored and upserted in turn, each with its own lookup and
            // write.
            foreach (var result in results)
            {
                var trendingScore = CalculateTrendingScore(
                    result["searchCount"].AsInt32,
                    result["uniqueSearchers"].AsInt32,
                    result["clickThroughRate"].ToDecimal(),
                    periodEnd
                );
                
                // Query and NormalizedQuery both receive the normalized group key, so the
                // searchers' original casing is not kept in the summary.
                var trendingSearch = new TrendingSearch
                {
                    OwnerMerchantId = merchantId,
                    Query = result["query"].AsString,
                    NormalizedQuery = result["query"].AsString,
                    SearchCount = result["searchCount"].AsInt32,
                    UniqueSearchers = result["uniqueSearchers"].AsInt32,
                    ClickThroughRate = result["clickThroughRate"].ToDecimal(),
                    TrendingScore = trendingScore,
                    PeriodStart = periodStart,
                    PeriodEnd = periodEnd
                };
                
                await UpsertTrendingSearchAsync(trendingSearch);
            }
        }

        #endregion

        #region Helper Methods

        private decimal CalculateTrendingScore(int searchCount, int uniqueSearchers, decimal ctr, DateTime periodEnd)
        {
            // TimeSpan.Days truncates toward zero, so 3.9 days since periodEnd counts as 3 and
            // gives a decay of 7; a periodEnd 2 days in the future gives -2 and a decay of 12.
            var daysSinceEnd = (DateTime.UtcNow - periodEnd).Days;
            var timeDecay = Math.Max(0, 10 - daysSinceEnd); // Higher score for recent searches
            
            // The four inputs are weighted and summed, then rounded to two decimals; ctr is on a 0
            // to 100 scale. For example, 10 searches, 6 unique searchers, a ctr of 25 and a decay
            // of 7 give 4 + 1.8 + 5 + 0.7 = 11.5.
            return Math.Round(
                (searchCount * 0.4m) + 
                (uniqueSearchers * 0.3m) + 
                (ctr * 0.2m) + 
                (timeDecay * 0.1m), 
                2);
        }

        #endregion
    }
}
