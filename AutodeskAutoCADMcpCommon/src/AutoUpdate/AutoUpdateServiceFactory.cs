/*
 * Builds the production AutoUpdateService, wiring HTTP, SHA-256, zip, registry, mutex and file-log
 * implementations together with the manifest URL.
 */
namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public static class AutoUpdateServiceFactory
{
    /// <summary>
    /// Both clients are static and shared by every Create call; manifest requests time out after 60
    /// seconds.
    /// </summary>
    private static readonly HttpClient ManifestHttpClient = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Downloads have no client timeout, so only the caller's cancellation token bounds them.
    /// </summary>
    private static readonly HttpClient DownloadHttpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static AutoUpdateService Create()
    {
        var logger = new FileAutoUpdateLogger(AutoUpdateConstants.LogFilePath);

        return new AutoUpdateService(
            assetProvider: new HttpUpdateAssetProvider(ManifestHttpClient),
            downloader: new HttpFileDownloader(DownloadHttpClient),
            hashVerifier: new Sha256HashVerifier(),
            installer: new ZipUpdateInstaller(AutoUpdateConstants.PerUserInstallRoot),
            registry: new WindowsRegistryService(),
            logger: logger,
            versionProvider: new AssemblyVersionProvider(),
            lockProvider: new NamedMutexUpdateLockProvider(),
            manifestUri: ResolveManifestUri());
    }

    private static Uri? ResolveManifestUri()
    {
        var overrideUrl = Environment.GetEnvironmentVariable("ACMCP_UPDATE_MANIFEST_URL");
        // An absolute URL in the environment variable wins; an unset, relative or malformed value
        // falls back to the built-in default, so this never returns null.
        if (Uri.TryCreate(overrideUrl, UriKind.Absolute, out var uri))
            return uri;

        return new Uri("https://updates.example/acmcp/v1/manifest.json");
    }
}
