/*
 * Lists active languages sorted by name, optionally limited to names containing a keyword, and
 * returns every match without paging.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Directory;

public class LanguageRepository : DataRepository
{
    public LanguageRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<LanguageCollection> GetLanguagesAsync(LanguageQuery languageQuery)
    {
        var query = DbCentre.Languages.Where(l => l.Status == EntityStatus.Active);
        if (languageQuery.NameKeywords.IsNotNullOrEmpty())
        {
            // The keyword is matched as a substring of Name, so "an" matches any name containing
            // those letters anywhere.
            query = query.Where(l => l.Name.Contains(languageQuery.NameKeywords));
        }
        // Any field other than "name" falls back to ascending by name. The order is descending
        // when the string contains "desc".
        var sort = languageQuery.Sort.IsNullOrEmpty() ? "name asc" : languageQuery.Sort;
        var sortField = sort.Split(' ')[0];
        var sortDesc = sort.Contains("desc");

        if (sortField == "name")
        {
            query = sortDesc ? query.OrderByDescending(l => l.Name) : query.OrderBy(l => l.Name);
        }
        else
        {
            query = query.OrderBy(l => l.Name);
        }
        // No Skip or Take is applied, so every matching language is fetched and then copied into a
        // new collection.
        var languages = await query.FetchAsync<Language,LanguageCollection>();
        var result = new LanguageCollection();
        result.AddRange(languages);
        return result;
    }
}
