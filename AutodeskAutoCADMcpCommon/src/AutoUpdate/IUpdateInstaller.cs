namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Abstraction for installing an update package to the system.
/// Considered part of the testing seam: use a test implementation to independently
/// test AutoUpdateService without loading or executing AutoCAD.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>
    /// The version picks the Contents subfolder that receives the package payload.
    /// </summary>
    Task InstallAsync(string zipPath, string version, CancellationToken ct = default);
}
