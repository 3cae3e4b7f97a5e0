/*
 * Common shape for stored entities: a string Id kept as a BSON ObjectId and mapped to the document
 * _id, plus status, UTC creation and update times, a read-only deleted flag and free-form
 * metadata.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Conventions;

namespace TorroZo.Data;

public interface IMongoEntity
{
    [BsonId]
    [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
    
    public string Id { get; set; }
    public EntityStatus Status { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    bool IsDeleted { get; }
    public Dictionary<string, object> MetaData { get; set; }
}
