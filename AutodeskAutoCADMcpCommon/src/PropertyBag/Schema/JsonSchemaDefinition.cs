using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

/// <summary>
/// Complete schema definition for a .NET type in the PropertyBag system.
/// Defines exactly what can be queried from an object of this type.
/// </summary>
public class JsonSchemaDefinition
{
    /// <summary>
    /// .NET type that this schema describes.
    /// </summary>
    [JsonIgnore]
    public Type Type { get; set; } = typeof(object);

    /// <summary>
    /// Fully qualified .NET type name (FullName).
    /// </summary>
    [JsonIgnore]
    public string? DotNetType => Type?.FullName;

    /// <summary>
    /// Human-readable description of the entity being queried (e.g., "AutoCAD entity", "AutoCAD database object").
    /// </summary>
    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Description { get; set; }

    /// <summary>
    /// Fields available directly on this object type (non-navigable scalars).
    /// E.g., for ACObject: [{"name":"Handle","type":"string"},{"name":"ObjectId","type":"string"},...]
    /// </summary>
    [JsonIgnore]
    public JsonFieldDefinition[] Fields { get; set; } = Array.Empty<JsonFieldDefinition>();

    /// <summary>
    /// Compact array format for fields: [["fieldName","type"],["fieldName","type","description"],...].
    /// This is the serialized representation of the Fields array.
    /// </summary>
    [JsonPropertyName("fields")]
    public object[] FieldsCompact =>
        Fields.Select(f => string.IsNullOrEmpty(f.Description)
            ? new object[] { f.Name, f.Type }
            : new object[] { f.Name, f.Type, f.Description }).ToArray();

    /// <summary>
    /// Navigation levels: sequences of navigable paths to traverse.
    /// E.g., [
    ///   {"path":"Layout.Block","fields":[...]},
    ///   {"path":"Block.AttributeReferences","fields":[...]}
    /// ]
    /// </summary>
    [JsonPropertyName("levels")]
    public JsonLevelDefinition[] Levels { get; set; } = Array.Empty<JsonLevelDefinition>();

    /// <summary>
    /// Fields that can be written/modified (subset of Fields).
    /// </summary>
    [JsonPropertyName("writableFields")]
    public string[] WritableFields { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Discriminator field name for derived type variations (e.g., "EntityType" for Entity base).
    /// </summary>
    [JsonPropertyName("discriminatorField")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DiscriminatorField { get; set; }

    /// <summary>
    /// Discriminator value → fields mapping for polymorphic base types.
    /// E.g., for Entity: { "Circle": ["Center","Radius"], "Line": ["StartPoint","EndPoint"], ... }
    /// </summary>
    [JsonPropertyName("conditionalFields")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, List<string>>? ConditionalFields { get; set; }

    /// <summary>
    /// .NET base types/interfaces that can match this schema.
    /// </summary>
    [JsonPropertyName("baseTypes")]
    public string[] BaseTypes { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Category of objects this schema applies to.
    /// </summary>
    [JsonIgnore]
    public string? Category { get; set; }
}
