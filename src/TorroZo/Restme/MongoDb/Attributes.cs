namespace TorroZo.Restme.MongoDb;

/// <summary>Names the collection an entity is stored in.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class RestmeDbCollectionAttribute(string collectionName) : Attribute
{
    public string CollectionName { get; } = collectionName;
}

/// <summary>Names the collection an entity is stored in.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class DbCollectionAttribute(string collectionName) : Attribute
{
    public string CollectionName { get; } = collectionName;
}

/// <summary>Stores a property under the given element name.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class DbColumnAttribute(string fieldName) : Attribute
{
    public string FieldName { get; } = fieldName;
}

/// <summary>Marks the property stored as the document's _id.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class RestmeDbIdAttribute : Attribute;

/// <summary>Keeps a property out of the stored document.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class RestmeDbColumnIgnoreAttribute : Attribute;

/// <summary>Thrown when the data layer cannot return what was asked for.</summary>
public class TorroZoDbException(string message) : Exception(message);
