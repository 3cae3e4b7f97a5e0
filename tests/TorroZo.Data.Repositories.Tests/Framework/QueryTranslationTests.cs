/*
 * Defines TestItem, the entity shared by the framework tests. It also checks how
 * ElementNames.FilterDocument and SortParser.Parse turn dictionaries and sort strings into BSON,
 * resolving property names to stored names in any case.
 */
using MongoDB.Bson;
using TorroZo.Restme.MongoDb.Utils;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Repositories.Tests.Framework;

public class TestItem : BaseEntity
{
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public EntityStatus Status { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }

    /// <summary>
    /// DbColumn fixes the stored name; other properties are stored camelCase, as sortOrder shows.
    /// </summary>
    [DbColumn("modified_on_utc")]
    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>How dictionaries and sort strings become stored filters.</summary>
public class QueryTranslationTests
{
    private static readonly string Owner = ObjectId.GenerateNewId().ToString();

    [Fact]
    public void DictionaryKeysResolveToStoredNamesAndValuesToBson()
    {
        _ = OeCore.InstanceDefault; // registers the conventions
        // Keys are matched in any case, and Id becomes _id. The string owner id becomes an
        // ObjectId because the property is a DbObjectId. Enum values inside $in become integers,
        // and names inside the nested $or entries are resolved too.
        var filter = ElementNames.FilterDocument(typeof(TestItem), new Dictionary<string, object>
        {
            { "Id", new DbObjectId(Owner) },
            { "OwnerMerchantId", Owner },
            { "status", new Dictionary<string, object> { { "$in", new[] { EntityStatus.Active, EntityStatus.Enabled } } } },
            { "$or", new[] { new Dictionary<string, object> { { "SORTORDER", 2 } }, new Dictionary<string, object> { { "modified_on_utc", new Dictionary<string, object> { { "$exists", false } } } } } }
        });

        Assert.Equal(
            BsonDocument.Parse($"{{ _id: ObjectId('{Owner}'), ownerMerchantId: ObjectId('{Owner}'), status: {{ $in: [10, 1] }}, $or: [{{ sortOrder: 2 }}, {{ modified_on_utc: {{ $exists: false }} }}] }}"),
            filter);
    }

    [Fact]
    public void SortStringsResolveNamesInAnyCase()
    {
        _ = OeCore.InstanceDefault;
        // A name with no direction sorts ascending.
        Assert.Equal(BsonDocument.Parse("{ sortOrder: 1, _id: -1, name: 1 }"), SortParser.Parse(typeof(TestItem), "sortorder asc, Id DESC, name"));
        Assert.Throws<FormatException>(() => SortParser.Parse(typeof(TestItem), "name sideways"));
    }
}
