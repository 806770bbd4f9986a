using System;
using System.Text.Json.Serialization;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

/// <summary>
/// Single field definition in the Level 0 fields array.
/// </summary>
public class JsonFieldDefinition
{
    /// <summary>
    /// Field name (e.g., "Handle", "ObjectId", "Block_BaseX", "Owner_Name").
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// JSON-compatible type name (e.g., "string", "int", "double", "bool", "DateTime", "Point3D").
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Internal: Actual property name on .NET object.
    /// </summary>
    [JsonIgnore]
    public string? ApiName { get; set; }

    /// <summary>
    /// Internal: Custom value resolver for computed fields.
    /// </summary>
    [JsonIgnore]
    public Func<object, object?>? CustomResolver { get; set; }

    /// <summary>
    /// Internal: Custom writer for computed fields (set fields that don't map to properties).
    /// </summary>
    [JsonIgnore]
    public Func<object, object?, bool>? CustomWriter { get; set; }

    /// <summary>
    /// Effective API name: ApiName if set, otherwise Name.
    /// </summary>
    [JsonIgnore]
    public string EffectiveApiName => ApiName ?? Name;

    /// <summary>
    /// Human-readable description of this field.
    /// </summary>
    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Description { get; set; }

    /// <summary>
    /// Create a computed field with optional description.
    /// </summary>
    public static JsonFieldDefinition FromResolver<TObject>(string name, string type, Func<TObject, object?> resolver, string? description = null)
    {
        // A null description leaves Description at its default, so the "description" key is
        // dropped on write; an empty string is not null and takes the other branch.
        if (description == null)
        {
            // The resolver returns null for any object that is not a TObject, so a field built for
            // one type reads as null on other types rather than throwing.
            return new JsonFieldDefinition
            {
                Name = name,
                Type = type,
                CustomResolver = obj => obj is TObject typed ? resolver(typed) : null
            };
        }

        return new JsonFieldDefinition
        {
            Name = name,
            Type = type,
            Description = description,
            CustomResolver = obj => obj is TObject typed ? resolver(typed) : null
        };
    }

    /// <summary>
    /// Create a computed field with both getter and setter, with optional description.
    /// </summary>
    public static JsonFieldDefinition FromResolverWithWriter<TObject>(
        string name,
        string type,
        Func<TObject, object?> resolver,
        Func<TObject, object?, bool> writer,
        string? description = null)
    {
        // Same split as FromResolver: only a non-null description is assigned, keeping the
        // serialized field compact.
        if (description == null)
        {
            // The writer returns false for objects of the wrong type, so callers can treat a
            // mismatch as "not written" instead of an error.
            return new JsonFieldDefinition
            {
                Name = name,
                Type = type,
                CustomResolver = obj => obj is TObject typed ? resolver(typed) : null,
                CustomWriter = (obj, value) => obj is TObject typed && writer(typed, value)
            };
        }

        return new JsonFieldDefinition
        {
            Name = name,
            Type = type,
            Description = description,
            CustomResolver = obj => obj is TObject typed ? resolver(typed) : null,
            CustomWriter = (obj, value) => obj is TObject typed && writer(typed, value)
        };
    }

    /// <summary>
    /// Create a reflection-based field with optional description.
    /// </summary>
    public static JsonFieldDefinition FromReflection(string name, string type, string apiName, string? description = null)
    {
        // Reflection fields read the property named by apiName, while Name is what clients see,
        // e.g. "Block_BaseX" can map to a different property.
        if (description == null)
        {
            return new JsonFieldDefinition
            {
                Name = name,
                Type = type,
                ApiName = apiName
            };
        }

        return new JsonFieldDefinition
        {
            Name = name,
            Type = type,
            ApiName = apiName,
            Description = description
        };
    }
}
