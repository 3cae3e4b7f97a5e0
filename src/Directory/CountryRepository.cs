/*
 * Reads active countries as a sorted page, or fetches one country by id.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Directory;

public class CountryRepository : DataRepository
{
    public CountryRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<CountryCollection> GetCountriesAsync(CountryQuery countryQuery)
    {
        var query = DbCentre.Countries.Where(c => c.Status == EntityStatus.Active);
        // The sort string is read as "field direction". Only "name" is recognised, and any other
        // field falls back to ascending by name. The order is descending whenever the string
        // contains "desc", so "name desc" sorts descending while "code desc" still sorts ascending
        // by name.
        var sort = countryQuery.Sort.IsNullOrEmpty() ? "name asc" : countryQuery.Sort;
        var sortField = sort.Split(' ')[0];
        var sortDesc = sort.Contains("desc");

        if (sortField == "name")
        {
            query = sortDesc ? query.OrderByDescending(c => c.Name) : query.OrderBy(c => c.Name);
        }
        else
        {
            query = query.OrderBy(c => c.Name);
        }
        
        // PageIndex is zero-based: PageIndex 2 with PageSize 20 skips 40 countries and takes up to
        // 20.
        var countries = await query
                                .Skip(countryQuery.PageIndex * countryQuery.PageSize)
                                .Take(countryQuery.PageSize)
                                .ToListAsync();
        var result = new CountryCollection();
        result.AddRange(countries);
        return result;
    }

    public async Task<Country?> GetCountryByIdAsync(DbObjectId countryId)
    {
        // A null or empty id returns null without a query. This lookup does not filter on status.
        if (countryId.IsNullOrEmpty())
        {
            return null;
        }

        return await DbCentre.Countries
                             .Where(c => c.Id == countryId)
                             .FetchAsync();
    }
}
