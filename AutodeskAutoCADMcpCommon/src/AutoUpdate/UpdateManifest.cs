namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Represents the manifest describing available updates.
/// Assets array holds installer entries; Banner contains platform-keyed notification content.
/// </summary>
public record UpdateManifest(
    [property: JsonPropertyName("assets")]
    IReadOnlyList<UpdateAsset> Assets,

    [property: JsonPropertyName("banner")]
    IReadOnlyDictionary<string, BannerContent>? Banner = null);
