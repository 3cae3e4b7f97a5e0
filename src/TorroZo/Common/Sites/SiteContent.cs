using MongoDB.Bson.Serialization.Attributes;

namespace TorroZo.Common.Sites;

/// <summary>A piece of an old-catalogue site's content, stored under a long id.</summary>
[BsonIgnoreExtraElements]
public class SiteContent
{
    public long Id { get; set; }
}
