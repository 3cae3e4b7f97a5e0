using System.Collections;
using MongoDB.Bson;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Bson;

/// <summary>Turns the values that queries pass (ids, enums, lists, nested operator maps) into BSON.</summary>
public static class BsonValues
{
    /// <param name="memberType">The type of the stored member the value is compared with, if known:
    /// a string compared with an id member becomes an ObjectId.</param>
    public static BsonValue ToBson(object? value, Type? memberType = null)
    {
        switch (value)
        {
            case null:
                return BsonNull.Value;
            case BsonValue bson:
                return bson;
            case RestmeObjectId id:
                return id.ToBson();
            case string text:
                return IsIdType(memberType) ? new RestmeObjectId(text).ToBson() : new BsonString(text);
            case Enum:
                return Convert.GetTypeCode(value) is TypeCode.Int64 or TypeCode.UInt64 or TypeCode.UInt32
                    ? new BsonInt64(Convert.ToInt64(value))
                    : new BsonInt32(Convert.ToInt32(value));
            case DateTime date:
                return new BsonDateTime(date);
            case IDictionary dictionary:
                var document = new BsonDocument();
                foreach (DictionaryEntry entry in dictionary)
                    document[entry.Key.ToString()!] = ToBson(entry.Value, memberType);
                return document;
            case IEnumerable items:
                return new BsonArray(items.Cast<object?>().Select(item => ToBson(item, memberType)));
        }
        return BsonTypeMapper.TryMapToBsonValue(value, out var mapped) ? mapped : value.ToBsonDocument(value.GetType());
    }

    private static bool IsIdType(Type? type) => (Nullable.GetUnderlyingType(type ?? typeof(object)) ?? type) == typeof(RestmeObjectId);
}
