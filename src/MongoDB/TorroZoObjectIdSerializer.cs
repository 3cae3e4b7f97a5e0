/*
 * Converts RestmeObjectId values to and from BSON. Reading accepts an ObjectId, a string or null.
 * Writing emits null for empty values, a native ObjectId when the text parses as one, and a plain
 * string otherwise, so both stored shapes read back through Deserialize.
 * TorroZoObjectIdSerializerProvider registers one instance of the serializer with the global BSON
 * registry.
 */
namespace TorroZo.Data.Repositories.MongoDB;

using global::MongoDB.Bson;
using global::MongoDB.Bson.Serialization;
using global::MongoDB.Bson.Serialization.Serializers;
using global::System;

/// <summary>
/// Custom serializer for RestmeObjectId that provides flexible MongoDB ObjectId serialization
/// </summary>
public class TorroZoObjectIdSerializer : SerializerBase<RestmeObjectId>
{
    public override RestmeObjectId Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        var bsonType = context.Reader.GetCurrentBsonType();

        switch (bsonType)
        {
            case BsonType.ObjectId:
                // The ObjectId becomes its hex text, so Serialize parses it back and writes it as
                // an ObjectId again.
                var objectId = context.Reader.ReadObjectId();
                var idString = objectId.ToString();
                return string.IsNullOrEmpty(idString) ? default(RestmeObjectId) : new RestmeObjectId(idString);

            case BsonType.String:
                var stringValue = context.Reader.ReadString();
                return string.IsNullOrEmpty(stringValue) ? default(RestmeObjectId) : new RestmeObjectId(stringValue);

            // The null must be consumed from the reader before returning, or the reader stays on
            // the element.
            case BsonType.Null:
                context.Reader.ReadNull();
                return default(RestmeObjectId);

            // Any other BSON type, such as an Int32 id, is rejected.
            default:
                throw new FormatException($"Cannot deserialize a {bsonType} to RestmeObjectId.");
        }
    }

    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, RestmeObjectId value)
    {
        // Empty values are written as BSON null, which the Null case maps back to default.
        if (value.IsEmpty)
        {
            context.Writer.WriteNull();
            return;
        }

        // Try to serialize as ObjectId first for better MongoDB performance
        if (ObjectId.TryParse(value.Value, out var objectId))
        {
            // Text such as a 24-digit hex id takes this branch; a value like "abc" fails TryParse
            // and is stored as a string.
            context.Writer.WriteObjectId(objectId);
        }
        else
        {
            // Fallback to string serialization for non-ObjectId formatted strings
            context.Writer.WriteString(value.Value);
        }
    }
}

/// <summary>
/// Registers the RestmeObjectId serializer with the BSON serializer registry
/// </summary>
public static class TorroZoObjectIdSerializerProvider
{
    /// <summary>
    /// This flag is read without the lock on the fast path and set only inside it.
    /// </summary>
    private static bool _isRegistered = false;
    private static readonly object _lock = new object();

    /// <summary>
    /// Registers the RestmeObjectId serializer globally
    /// </summary>
    public static void RegisterSerializer()
    {
        if (_isRegistered)
            return;

        // The flag is checked again under the lock so that two racing callers cannot both
        // register, since the BSON registry rejects a second serializer for the same type.
        lock (_lock)
        {
            if (_isRegistered)
                return;

            BsonSerializer.RegisterSerializer(typeof(RestmeObjectId), new TorroZoObjectIdSerializer());
            _isRegistered = true;
        }
    }
}
