using TorroZo.Common.Tags;
using TorroZo.Data.Repositories.Tags;

namespace TorroZo.Data.Repositories.Tests.Tags;

public class TagRepositoryTests
{
    [Fact]
    public async Task OldProductTagLookupReturnsAnEmptyCollection()
    {
        Assert.Empty(await new TagRepository(TestDatabase.NewCore()).GetProductTagsAsync(new ProductTagQuery()));
    }
}
