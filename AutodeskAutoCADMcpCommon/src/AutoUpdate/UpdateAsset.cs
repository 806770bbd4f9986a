namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System.Text.Json.Serialization;

/// <summary>
/// Represents an individual asset entry in the manifest's assets array.
/// Each asset describes a platform-specific installer with its version, filename, and SHA-256 hash.
/// </summary>
public record UpdateAsset(
    [property: JsonPropertyName("platform")]
    string Platform,

    [property: JsonPropertyName("version")]
    string Version,

    [property: JsonPropertyName("filename")]
    string Filename,

    [property: JsonPropertyName("sha256")]
    string Sha256);
