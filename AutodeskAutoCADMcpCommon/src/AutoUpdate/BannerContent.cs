/*
 * JSON shapes for a localized update banner: title, description and an optional more-info link,
 * mapped to camelCase manifest keys.
 */
using System.Text.Json.Serialization;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public record BannerContent(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("moreInfoLink")] BannerLink? MoreInfoLink = null);

public record BannerLink(
    [property: JsonPropertyName("href")] string Href,
    [property: JsonPropertyName("text")] string Text);
