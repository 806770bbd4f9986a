using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

/// <summary>
/// Navigation level definition: a navigable path to follow and the fields available there.
/// Examples: "Layout.Block", "Block.AttributeReferences", "Entity.Layer"
/// </summary>
public class JsonLevelDefinition
{
    /// <summary>
    /// Dot-separated navigation path; its dot count gives Depth and its last segment is the default
    /// API name, e.g. "Layout.Block" has depth 1 and name "Block".
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Fields available at this navigation level.
    /// </summary>
    [JsonIgnore]
    public JsonFieldDefinition[] Fields { get; set; } = Array.Empty<JsonFieldDefinition>();

    /// <summary>
    /// Each field becomes [name, type] or [name, type, description], matching the schema root's
    /// compact format; an empty description counts as none.
    /// </summary>
    [JsonPropertyName("fields")]
    public object[] FieldsCompact =>
        Fields.Select(f => string.IsNullOrEmpty(f.Description)
            ? new object[] { f.Name, f.Type }
            : new object[] { f.Name, f.Type, f.Description }).ToArray();

    /// <summary>
    /// Identifier field: optional field that identifies objects at this level.
    /// </summary>
    [JsonPropertyName("identifierField")]
    public string? IdentifierField { get; set; }

    /// <summary>
    /// Writable fields in this level (subset of Fields).
    /// </summary>
    [JsonPropertyName("writableFields")]
    public string[] WritableFields { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Omitted from JSON while null, the default for a string.
    /// </summary>
    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Description { get; set; }

    /// <summary>
    /// Discriminator field name for type-dependent fields (e.g., "EntityType" for conditional fields).
    /// </summary>
    [JsonPropertyName("discriminatorField")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DiscriminatorField { get; set; }

    /// <summary>
    /// Discriminator value → fields mapping for polymorphic base types.
    /// Same structure as ConditionalFields at schema level.
    /// E.g., for Drawings level: { "Block": ["IsLayout","IsModel","OwnerBlock"], ... }
    /// </summary>
    [JsonPropertyName("conditionalFields")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, List<string>>? ConditionalFields { get; set; }

    /// <summary>
    /// Internal: Depth in navigation hierarchy (0 = schema root, 1+ = nested levels).
    /// </summary>
    [JsonIgnore]
    public int Depth => Path.Count(c => c == '.');

    /// <summary>
    /// Internal: .NET type of objects at this level (e.g., BlockTableRecord, AttributeReference).
    /// </summary>
    [JsonIgnore]
    public Type? LevelType { get; set; }

    /// <summary>
    /// Internal: .NET type name (FullName).
    /// </summary>
    [JsonIgnore]
    public string? DotNetType => LevelType?.FullName;

    /// <summary>
    /// Internal: Actual property name on parent object.
    /// </summary>
    [JsonIgnore]
    public string? ApiName { get; set; }

    /// <summary>
    /// Internal: Custom value resolver for computed nested fields.
    /// </summary>
    [JsonIgnore]
    public Func<object, object?>? CustomResolver { get; set; }

    /// <summary>
    /// Effective API name: ApiName if set, otherwise the last segment of Path.
    /// </summary>
    [JsonIgnore]
    public string EffectiveApiName => ApiName ?? Path.Split('.').LastOrDefault() ?? string.Empty;
}
