using MongoDB.Bson;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Bson;

/// <summary>Lets BsonTypeMapper (and so new BsonArray(ids) and BsonDocument values) take ids: each becomes its stored ObjectId.</summary>
public sealed class RestmeObjectIdTypeMapper : ICustomBsonTypeMapper
{
    public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
    {
        if (value is RestmeObjectId id)
        {
            bsonValue = id.ToBson();
            return true;
        }
        bsonValue = BsonNull.Value;
        return false;
    }
}
