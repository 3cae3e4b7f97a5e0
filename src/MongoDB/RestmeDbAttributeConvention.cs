namespace TorroZo.Data.Repositories.MongoDB;

using global::MongoDB.Bson;
using global::MongoDB.Bson.Serialization;
using global::MongoDB.Bson.Serialization.Conventions;
using global::MongoDB.Bson.Serialization.Serializers;
using global::System;
using global::System.Reflection;

/// <summary>
/// Custom MongoDB serialization convention to handle RestmeDb attributes
/// Provides automatic handling of primary keys, field mapping, and null value defaults
/// </summary>
public class RestmeDbAttributeConvention : ConventionBase, IClassMapConvention
{
    /// <summary>
    /// Runs once per class map. Only BaseEntity types are changed.
    /// </summary>
    public void Apply(BsonClassMap classMap)
    {
        var classType = classMap.ClassType;

        // Only process classes that inherit from BaseEntity
        if (!typeof(BaseEntity).IsAssignableFrom(classType))
            return;

        // Set ignore extra elements to be more lenient during deserialization
        classMap.SetIgnoreExtraElements(true);

        // Handle RestmeDbCollection attribute
        var collectionAttr = classType.GetCustomAttribute<RestmeDbCollectionAttribute>();
        if (collectionAttr != null && !string.IsNullOrEmpty(collectionAttr.CollectionName))
        {
            // The collection name from the attribute is used as the class discriminator.
            classMap.SetDiscriminator(collectionAttr.CollectionName);
        }

        // Process all properties to map to their corresponding field names
        var properties = classType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var property in properties)
        {
            // Only properties declared on this class are mapped here. Inherited ones are left to
            // the base class map.
            if (property.DeclaringType != classType)
                continue;

            // Check for attributes
            var fieldAttr = property.GetCustomAttribute<DbColumnAttribute>();

            var idAttr = property.GetCustomAttribute<RestmeDbIdAttribute>();


            var ignoreAttr = property.GetCustomAttribute<RestmeDbColumnIgnoreAttribute>();
            // Handle ignore attribute
            if (ignoreAttr != null)
            {
                // Ignore wins over the id and column attributes. The continue also skips the
                // null-handling serializer.
                classMap.UnmapProperty(property.Name);
                continue;
            }

            // Always get or create the member map, even for primary keys and fields
            // The attributes just determine how the mapping should be configured
            var memberMap = classMap.GetMemberMap(property.Name);
            if (memberMap == null && property.DeclaringType != classType && classMap.BaseClassMap != null)
            {
                memberMap = classMap.BaseClassMap.GetMemberMap(property.Name);
            }
            if (memberMap == null)
            {
                if (property.DeclaringType == classType)
                {
                    memberMap = classMap.MapProperty(property.Name);
                }
                else
                {
                    memberMap = classMap.MapMember(property);
                }
            }
            if (memberMap != null)
            {
                // Handle primary key attribute - MongoDB primary key is always '_id'
                if (idAttr != null)
                {
                    // The id attribute takes precedence over any DbColumn name.
                    memberMap.SetElementName("_id");

                    // Set custom ID serializer for RestmeObjectId
                    if (property.PropertyType == typeof(RestmeObjectId))
                    {
                        memberMap.SetSerializer(new TorroZoObjectIdSerializer());
                    }
                }
                // Handle field attribute
                else if (fieldAttr != null && !string.IsNullOrEmpty(fieldAttr.FieldName))
                {
                    // An empty FieldName falls through to the camelCase name.
                    memberMap.SetElementName(fieldAttr.FieldName);
                }
                // Handle standard properties
                else
                {
                    // Convert PascalCase to camelCase for MongoDB standard
                    var camelCaseName = ToCamelCase(property.Name);
                    // For example, MinimumOrderQuantity is stored as minimumOrderQuantity.
                    memberMap.SetElementName(camelCaseName);
                }

                // Register custom deserializer for null-sensitive types
                SetCustomDeserializer(memberMap, property.PropertyType);
            }
        }
    }

    /// <summary>
    /// Converts PascalCase to camelCase
    /// </summary>
    private static string ToCamelCase(string pascalCase)
    {
        // Only the first character is lowered, so "URL" becomes "uRL". The invariant lowering
        // keeps names independent of the current culture.
        if (string.IsNullOrEmpty(pascalCase) || char.IsLower(pascalCase[0]))
            return pascalCase;

        char lowerFirst = char.ToLowerInvariant(pascalCase[0]);
        return lowerFirst + pascalCase.Substring(1);
    }

    /// <summary>
    /// Sets custom deserializers for handling null values in common types
    /// </summary>
    private static void SetCustomDeserializer(BsonMemberMap memberMap, Type propertyType)
    {
        // Resolve the underlying type of nullable properties
        var underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        // Skip RestmeObjectId as it has its own serializer
        if (underlyingType == typeof(RestmeObjectId))
            return;

        // Only set custom serializer for non-nullable value types that might receive null values
        if (underlyingType == propertyType && underlyingType.IsValueType && !underlyingType.IsEnum)
        {
            // Only non-nullable value types reach here. Nullable properties keep their serializer,
            // so a stored null stays null.
            var nullHandlingSerializer = CreateNullHandlingSerializer(underlyingType);
            // Null means the type is not listed, so the member keeps the driver's serializer.
            if (nullHandlingSerializer != null)
            {
                memberMap.SetSerializer(nullHandlingSerializer);
            }
        }
    }

    /// <summary>
    /// Creates a null-handling serializer that converts null values to default values
    /// </summary>
    private static IBsonSerializer? CreateNullHandlingSerializer(Type type)
    {
        // Numeric types
        if (type == typeof(long))
            return new NullHandlingSerializer<long>(0L);
        // A stored null becomes the type's zero value. DateTime becomes MinValue, Guid becomes
        // Empty and bool becomes false.
        if (type == typeof(int))
            return new NullHandlingSerializer<int>(0);
        if (type == typeof(short))
            return new NullHandlingSerializer<short>(0);
        if (type == typeof(byte))
            return new NullHandlingSerializer<byte>(0);
        if (type == typeof(double))
            return new NullHandlingSerializer<double>(0.0);
        if (type == typeof(float))
            return new NullHandlingSerializer<float>(0.0f);
        if (type == typeof(decimal))
            return new NullHandlingSerializer<decimal>(0.0m);

        // Boolean
        if (type == typeof(bool))
            return new NullHandlingSerializer<bool>(false);

        // DateTime
        if (type == typeof(DateTime))
            return new NullHandlingSerializer<DateTime>(DateTime.MinValue);

        // Guid
        if (type == typeof(Guid))
            return new NullHandlingSerializer<Guid>(Guid.Empty);

        // String (though strings are reference types, we handle them too)
        if (type == typeof(string))
            return new NullHandlingSerializer<string>(string.Empty);

        // Enum types
        if (type.IsEnum)
        {
            // The default is the first member in Enum.GetValues order, which need not equal zero.
            // An enum with no members gets no serializer.
            var values = Enum.GetValues(type);
            if (values.Length > 0)
            {
                var firstValue = values.GetValue(0);
                if (firstValue != null)
                {
                    return new NullHandlingSerializer<object>(firstValue);
                }
            }
        }

        // No null-handling serializer is available for this type.
        return null;
    }
}

/// <summary>
/// Generic null-handling serializer that converts null values to a specified default value
/// </summary>
/// <typeparam name="T">The type to serialize/deserialize</typeparam>
public class NullHandlingSerializer<T> : IBsonSerializer<T>
{
    private readonly T _defaultValue;
    private readonly IBsonSerializer<T> _defaultSerializer;

    public NullHandlingSerializer(T defaultValue)
    {
        _defaultValue = defaultValue;
        // The serializer for T is looked up once, here. Registrations made after construction are
        // not seen.
        _defaultSerializer = BsonSerializer.LookupSerializer<T>();
    }

    public Type ValueType => typeof(T);

    public T Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        // Check if the current value is null
        var currentBsonType = context.Reader.GetCurrentBsonType();
        // Null and Undefined must be consumed before returning, or the reader would stay on the
        // element and the following fields would misread.
        if (currentBsonType == BsonType.Null || currentBsonType == BsonType.Undefined)
        {
            // Read the null value and return default
            if (currentBsonType == BsonType.Undefined)
                context.Reader.ReadUndefined();
            else
                context.Reader.ReadNull();
            return _defaultValue;
        }

        // Use the default serializer for non-null values
        return _defaultSerializer.Deserialize(context, args);
    }

    public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, T value)
    {
        // Values are written unchanged, so a substituted default is stored back as a real value,
        // not as null.
        _defaultSerializer.Serialize(context, args, value);
    }

    object IBsonSerializer.Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        return Deserialize(context, args);
    }

    public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value)
    {
        Serialize(context, args, (T)value);
    }
}
