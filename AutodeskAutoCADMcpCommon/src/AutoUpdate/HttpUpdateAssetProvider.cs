/*
 * Fetches the JSON update manifest and chooses the newest asset for this platform and the running
 * major.minor. SelectBannerContent is static and is called directly by AutoUpdateService on the
 * banner map returned alongside the asset.
 */
using System.Net.Http.Json;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public class HttpUpdateAssetProvider : IUpdateAssetProvider
{
    private readonly HttpClient _http;
    private readonly string _platform;

    public HttpUpdateAssetProvider(HttpClient http, string platform = "win32_x64")
    {
        _http = http;
        _platform = platform;
    }

    public async Task<AssetProviderResult> GetLatestAssetAsync(Uri manifestUri, Version currentVersion, CancellationToken ct = default)
    {
        // A JSON null body yields a null manifest, which SelectLatest treats as no asset and which
        // leaves Banner null.
        var manifest = await _http.GetFromJsonAsync<UpdateManifest>(manifestUri, ct);
        return new AssetProviderResult(SelectLatest(manifest, _platform, currentVersion), manifest?.Banner);
    }

    // Only the asset matching the exact AutoCAD major.minor is eligible.
    internal static UpdateAsset? SelectLatest(UpdateManifest? manifest, string platform, Version currentVersion)
    {
        // An absent or empty asset list means no update.
        if (manifest?.Assets == null || manifest.Assets.Count == 0)
            return null;

        UpdateAsset? best = null;
        Version? bestVersion = null;

        foreach (var asset in manifest.Assets)
        {
            // Platform matching ignores case, so WIN32_X64 matches the default win32_x64.
            if (!string.Equals(asset.Platform, platform, StringComparison.OrdinalIgnoreCase)) continue;
            if (!Version.TryParse(asset.Version, out var assetVersion)) continue;
            // Example: running 25.1.x with assets 25.1.3, 25.1.7 and 26.0.0 picks 25.1.7; 26.0.0
            // is never offered.
            if (assetVersion.Major != currentVersion.Major || assetVersion.Minor != currentVersion.Minor) continue;

            // Strict comparison keeps the first of two assets with equal versions.
            if (bestVersion == null || assetVersion > bestVersion)
            {
                best = asset;
                bestVersion = assetVersion;
            }
        }

        return best;
    }

    // Resolves a locale to the best matching banner content.
    // Priority: exact locale → language-only → en-US → first available.
    internal static BannerContent? SelectBannerContent(
        IReadOnlyDictionary<string, BannerContent>? banner,
        string locale)
    {
        if (banner == null || banner.Count == 0)
            return null;

        if (banner.TryGetValue(locale, out var exact))
            return exact;

        // fr-CA falls back to fr; a locale without a hyphen is simply looked up again unchanged.
        var languageOnly = locale.Split('-')[0];
        if (banner.TryGetValue(languageOnly, out var byLanguage))
            return byLanguage;

        if (banner.TryGetValue("en-US", out var english))
            return english;

        // Last resort is whichever entry the dictionary enumerates first.
        return banner.Values.FirstOrDefault();
    }
}
