/*
 * Checks the CDN repository against a fresh core. Lookup matches a whole domain regardless of
 * case, and active configurations are listed by ascending Priority. Deleting changes only Status,
 * so the record still counts in GetAllAsync.
 */
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Cdn;

namespace TorroZo.Data.Repositories.Tests.Kortex;

public class CdnRepositoryTests
{
    private readonly CdnRepository _repository = new(TestDatabase.NewCore());

    [Fact]
    public async Task ActiveConfigurationIsFoundByWholeDomainIgnoringCase()
    {
        var cdn = await _repository.CreateAsync(new CdnConfiguration { Domain = "cdn.example.com", Priority = 2 });
        await _repository.CreateAsync(new CdnConfiguration { Domain = "a.example.com", Priority = 1 });

        Assert.Equal(cdn.Id, (await _repository.GetByDomainAsync("CDN.Example.COM"))!.Id);
        // example.com is a suffix of both stored domains and must match neither, so partial
        // domains are not accepted.
        Assert.Null(await _repository.GetByDomainAsync("example.com"));
        Assert.Equal(["a.example.com", "cdn.example.com"], (await _repository.GetActiveConfigurationsAsync()).Select(c => c.Domain));

        // After the delete, domain lookup returns null, yet GetByIdAsync still returns the record
        // with status Deleted.
        await _repository.DeleteAsync(cdn.Id);
        Assert.Null(await _repository.GetByDomainAsync("cdn.example.com"));
        Assert.Equal(EntityStatus.Deleted, (await _repository.GetByIdAsync(cdn.Id))!.Status);
        Assert.Equal(2, (await _repository.GetAllAsync()).Count);
    }
}
