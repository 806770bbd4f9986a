namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Abstraction for resolving the latest updates available for/from an update manifest.
/// Considered part of the testing seam: use a test implementation to independently
/// test AutoUpdateService without loading or executing AutoCAD.
/// </summary>
public interface IUpdateAssetProvider
{
    /// <summary>
    /// Returns the latest update relative to the given current version and platform assets.
    /// Version comparison is evaluated by the implementation.
    /// </summary>
    Task<AssetProviderResult> GetLatestAssetAsync(
        Uri manifestUri,
        Version currentVersion,
        CancellationToken ct = default);
}
