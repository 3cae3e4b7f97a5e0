using System.Collections;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using TorroZo.Data.Bson;

namespace TorroZo.Restme.MongoDb.Utils;

/// <summary>
/// Resolves the names that queries use (property names, stored names, any case) to the stored
/// element names of a class, and builds filter documents from dictionaries.
/// </summary>
public static class ElementNames
{
    /// <summary>The stored name for a name: an exact element name first, then a property or element name in any case; id is _id.</summary>
    public static (string Name, Type? MemberType) Resolve(Type type, string name)
    {
        var dot = name.IndexOf('.');
        var head = dot < 0 ? name : name[..dot];
        var members = MemberMaps(type);
        var member = members.FirstOrDefault(m => m.ElementName == head)
                     ?? members.FirstOrDefault(m => string.Equals(m.MemberName, head, StringComparison.OrdinalIgnoreCase))
                     ?? members.FirstOrDefault(m => string.Equals(m.ElementName, head, StringComparison.OrdinalIgnoreCase));
        var element = member?.ElementName ?? (string.Equals(head, "id", StringComparison.OrdinalIgnoreCase) ? "_id" : head);
        return (dot < 0 ? element : element + name[dot..], dot < 0 ? member?.MemberType : null);
    }

    /// <summary>A filter document from a dictionary: keys are resolved, "$or"/"$and" take lists of dictionaries.</summary>
    public static BsonDocument FilterDocument(Type type, IDictionary<string, object> filter)
    {
        var document = new BsonDocument();
        foreach (var (key, value) in filter)
        {
            if (key.StartsWith('$') && value is IEnumerable parts and not string and not IDictionary)
            {
                document[key] = new BsonArray(parts.Cast<object>().Select(part => part is IDictionary<string, object> inner
                    ? FilterDocument(type, inner)
                    : BsonValues.ToBson(part)));
                continue;
            }
            var (name, memberType) = key.StartsWith('$') ? (key, null) : Resolve(type, key);
            document[name] = BsonValues.ToBson(value, memberType);
        }
        return document;
    }

    private static IReadOnlyList<BsonMemberMap> MemberMaps(Type type)
    {
        if (type.IsPrimitive || type == typeof(string) || type == typeof(BsonDocument))
            return [];
        try
        {
            return BsonClassMap.LookupClassMap(type).AllMemberMaps;
        }
        catch (Exception)
        {
            return [];
        }
    }
}
