/*
 * Outcome of an update check: an installed version, an offer awaiting user consent with download
 * details and banner, or Skipped.
 */
namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public record AutoUpdateResult(
    bool UpdateInstalled,
    string? InstalledVersion = null,
    bool UpdateAvailable = false,
    string? AvailableVersion = null,
    string? DownloadUrl = null,
    string? Sha256 = null,
    BannerContent? Banner = null)
{
    public static readonly AutoUpdateResult Skipped = new(UpdateInstalled: false);
}
