using MongoDB.Bson;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Id of a stored entity: the 24-hex string of a BSON ObjectId (TorroZoObjectIdSerializer writes
/// it as an ObjectId). DbObjectId names the same type through a global using alias.
/// </summary>
public readonly struct RestmeObjectId : IEquatable<RestmeObjectId>
{
    public RestmeObjectId(string value) => Value = value;

    public string Value { get; }

    public bool IsEmpty => string.IsNullOrEmpty(Value);

    public static RestmeObjectId Empty => default;

    public static RestmeObjectId NewId() => new(ObjectId.GenerateNewId().ToString());

    public static bool TryParse(string? value, out RestmeObjectId id)
    {
        id = ObjectId.TryParse(value, out var objectId) ? new RestmeObjectId(objectId.ToString()) : default;
        return !id.IsEmpty;
    }

    public bool IsNullOrEmpty() => IsEmpty;

    public bool IsNotNullOrEmpty() => !IsEmpty;

    /// <summary>True when this id is in the list; inside a query it becomes an $in filter.</summary>
    public bool IsOneOf(IEnumerable<RestmeObjectId>? ids) => ids != null && ids.Contains(this);

    public bool Equals(RestmeObjectId other) => string.Equals(Value ?? "", other.Value ?? "", StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is RestmeObjectId other && Equals(other);

    public override int GetHashCode() => (Value ?? "").ToLowerInvariant().GetHashCode();

    public override string ToString() => Value ?? "";

    public static bool operator ==(RestmeObjectId left, RestmeObjectId right) => left.Equals(right);

    public static bool operator !=(RestmeObjectId left, RestmeObjectId right) => !left.Equals(right);

    public static implicit operator RestmeObjectId(string? value) => new(value ?? "");

    public static explicit operator string(RestmeObjectId id) => id.Value ?? "";

    /// <summary>The id as stored: an ObjectId (a string when it is not one, null when empty).</summary>
    public BsonValue ToBson() => IsEmpty ? BsonNull.Value : ObjectId.TryParse(Value, out var objectId) ? objectId : new BsonString(Value);
}
