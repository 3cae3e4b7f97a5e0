/*
 * Exercises SearchRepository: tracking searches, counting popular queries, keeping suggestions and
 * building trending rows. Each test works under its own random merchant id, and the SearchAsync
 * helper files every search under that merchant unless another is passed. Searches filed under a
 * second merchant are noise that the queries must leave out. The assertions pin how queries are
 * normalised, how results are ordered and the figures the trending rebuild produces.
 */
using TorroZo.Common.Biz.Search;
using TorroZo.Data.Repositories.Biz.Search;

namespace TorroZo.Data.Repositories.Tests.Biz;

public class SearchTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test calls TestDatabase.NewCore() anew.
    /// </summary>
    private readonly SearchRepository _search = new(TestDatabase.NewCore());
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    private async Task<SearchHistory> SearchAsync(string query, DbObjectId customer, DbObjectId? merchant = null)
        => await _search.TrackSearchAsync(new SearchHistory { OwnerMerchantId = merchant ?? _merchant, CustomerId = customer, Query = query });

    [Fact]
    public async Task SearchesAreTrackedAndPopularQueriesCounted()
    {
        var ann = DbObjectId.NewId();
        // NormalizedQuery drops surrounding spaces and capitals, so " Red Shoes" and "red shoes "
        // both count as "red shoes".
        var first = await SearchAsync(" Red Shoes", ann);
        await SearchAsync("red shoes ", DbObjectId.NewId());
        await SearchAsync("hats", ann);
        // The same customer and query under another merchant must stay out of this merchant's
        // history and counts, which is why red shoes counts 2 and not 3.
        await SearchAsync("red shoes", ann, DbObjectId.NewId());

        // History comes back newest first, and hats was searched after red shoes.
        Assert.Equal(["hats", "red shoes"], (await _search.GetCustomerSearchHistoryAsync(ann, _merchant)).Select(s => s.NormalizedQuery));
        Assert.Equal([("red shoes", 2), ("hats", 1)], await _search.GetPopularQueriesAsync(_merchant));
        Assert.True(await _search.UpdateSearchClickAsync(first.Id, DbObjectId.NewId()));
        Assert.True((await _search.GetCustomerSearchHistoryAsync(ann, _merchant, 5)).Single(s => s.Id == first.Id).ResultClicked);
    }

    [Fact]
    public async Task SuggestionsAreUpsertedCountedAndMatchedByPrefix()
    {
        var shoes = await _search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = "Shoes", IsActive = true, Priority = 1 });
        var shirts = await _search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = "shirts", IsActive = true, Priority = 1 });
        // This suggestion is inactive: it counts in the merchant listing (total 3) but is not
        // returned by the prefix match.
        await _search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = "shorts", Priority = 5 });
        Assert.True(await _search.IncrementSuggestionUseAsync(shirts.Id));
        // Upserting " SHIRTS " hits the existing shirts row instead of adding one. It keeps the
        // use count of 1 from the increment, not the 99 passed in.
        var again = await _search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = " SHIRTS ", IsActive = true, Priority = 1, UseCount = 99 });

        Assert.Equal((shirts.Id, 1), (again.Id, again.UseCount));
        // The prefix "Sh" matches regardless of case and returns shirts before Shoes.
        Assert.Equal([shirts.Id, shoes.Id], (await _search.GetSuggestionsAsync("Sh", _merchant)).Select(s => s.Id));
        // Page 2 of size 2 over three suggestions holds one.
        var (page, total) = await _search.GetSuggestionsByMerchantAsync(_merchant, page: 2, limit: 2);
        Assert.Equal((1, 3), (page.Count, total));
        Assert.False(await _search.DeleteSuggestionAsync(shoes.Id, DbObjectId.NewId()));
        Assert.True(await _search.DeleteSuggestionAsync(shoes.Id, _merchant));
    }

    [Fact]
    public async Task TrendingSearchesAreBuiltFromTheHistoryOfThePeriod()
    {
        var start = DateTime.UtcNow.AddMinutes(-1);
        var customers = new[] { DbObjectId.NewId(), DbObjectId.NewId() };
        for (var i = 0; i < 4; i++)
        {
            // Boots gets four searches that alternate between two customers, and only the first is
            // clicked. That gives 4 searches, 2 unique searchers and a click-through of 1 in 4 =
            // 25%.
            var search = await SearchAsync("boots", customers[i % 2]);
            if (i == 0)
                await _search.UpdateSearchClickAsync(search.Id, null);
        }
        for (var i = 0; i < 3; i++)
            await SearchAsync("socks", customers[0]);
        await SearchAsync("hats", customers[0]);
        var end = DateTime.UtcNow.AddMinutes(1);

        await _search.UpdateTrendingSearchesAsync(_merchant, start, end);
        // A second rebuild over the same period must not add to the first, so boots still shows 4
        // searches.
        await _search.UpdateTrendingSearchesAsync(_merchant, start, end);
        var trending = await _search.GetTrendingSearchesAsync(_merchant);
        // Hats, with a single search, is not in the trending list.
        Assert.Equal(["boots", "socks"], trending.Select(t => t.Query));
        Assert.Equal((4, 2, 25m), (trending[0].SearchCount, trending[0].UniqueSearchers, trending[0].ClickThroughRate));
        Assert.Equal(8.2m, trending[0].TrendingScore);
    }
}
