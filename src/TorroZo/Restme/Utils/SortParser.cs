/*
 * Turns a comma-separated sort string into a sort document. Each part is a field with an optional
 * asc or desc, resolved to its stored element name and mapped to 1 or -1. For example, "sortOrder
 * asc, id desc" gives sortOrder's stored name 1 and _id -1.
 */
using MongoDB.Bson;
using TorroZo.Restme.MongoDb.Utils;

namespace TorroZo.Restme.Utils;

/// <summary>Reads sort strings such as "sortOrder asc, id desc" into a sort document.</summary>
public static class SortParser
{
    public static BsonDocument Parse(Type type, string? sort)
    {
        var document = new BsonDocument();
        foreach (var part in (sort ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var descending = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            // A third word or an unknown direction throws. A repeated field keeps its first
            // position and takes the last direction.
            if (words.Length > 2 || (words.Length == 2 && !descending && !words[1].Equals("asc", StringComparison.OrdinalIgnoreCase)))
                throw new FormatException($"Cannot read the sort '{part}'.");
            document[ElementNames.Resolve(type, words[0]).Name] = descending ? -1 : 1;
        }
        return document;
    }
}
