/*
 * Reads active currencies as a sorted page, optionally limited to those owned by one merchant.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Directory;

public class CurrencyRepository : DataRepository
{
    public CurrencyRepository(OeCore oeCore): base(oeCore)
    {
    }

    public async Task<CurrencyCollection> GetCurrenciesAsync(CurrencyQuery currencyQuery)
    {
        var query = DbCentre.Currencies.Where(c => c.Status == EntityStatus.Active);

        // Without a MerchantId, currencies of every owner are included.
        if (currencyQuery.MerchantId.IsNotNullOrEmpty())
        {
            query = query.Where(c => c.OwnerMerchantId == currencyQuery.MerchantId);
        }
        
        // Only "name" is a recognised sort field, and any other falls back to ascending by name.
        // The order is descending whenever the string contains "desc" anywhere.
        var sort = currencyQuery.Sort.IsNullOrEmpty() ? "name asc" : currencyQuery.Sort;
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

        // PageIndex is zero-based: PageIndex 1 with PageSize 10 skips 10 currencies and returns up
        // to 10.
        var existingItems = await query
                                  .Skip(currencyQuery.PageIndex *
                                        currencyQuery.PageSize).Take(currencyQuery.PageSize)
                                  .ToListAsync();
        var result = new CurrencyCollection();
        result.AddRange(existingItems);
        return result;
    }

    public async Task<CurrencyCollection> GetAccountCurrenciesAsync(CurrencyQuery currencyQuery)
    {
        return new CurrencyCollection();
    }

    public async Task<CurrencyCollection> GetSiteCurrenciesAsync(CurrencyQuery currencyQuery)
    {
        return new CurrencyCollection();
    }
}
