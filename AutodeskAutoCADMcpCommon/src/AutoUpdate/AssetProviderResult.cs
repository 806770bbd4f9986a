/*
 * Bundles the resolved update asset with its string-keyed banner content.
 */
namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System.Collections.Generic;

public record AssetProviderResult(UpdateAsset Asset, IReadOnlyDictionary<string, BannerContent> Banner);
