namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System;

/// <summary>
/// Abstraction for determining the currently installed version.
/// Considered part of the testing seam: use a test implementation to independently
/// test AutoUpdateService without loading or executing AutoCAD.
/// </summary>
public interface ICurrentVersionProvider
{
    /// <summary>
    /// The returned version is passed to the asset provider to compare against the manifest.
    /// </summary>
    Version GetCurrentVersion();
}
