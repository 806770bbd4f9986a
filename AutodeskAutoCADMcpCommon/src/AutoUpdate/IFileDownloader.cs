namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Abstraction for downloading files to a temporary location.
/// Considered part of the testing seam: use a test implementation to independently
/// test AutoUpdateService without loading or executing AutoCAD.
/// </summary>
public interface IFileDownloader
{
    /// <summary>
    /// Returns the local path of the downloaded file, which is then hash-checked and installed.
    /// </summary>
    Task<string> DownloadToTempAsync(string url, CancellationToken ct = default);
}
