/*
 * Decides whether a newer add-in package should be installed and carries it out through injected
 * collaborators. CheckAndUpdateAsync takes a cross-process lock, reads registry policy, fetches
 * the manifest, picks an asset for the running major.minor and compares versions. With earlier
 * consent it installs silently; otherwise it returns an offer, which the host shows and, on
 * consent, passes as DownloadUrl, AvailableVersion and Sha256 to AcknowledgeAndInstallAsync. Both
 * paths end in DownloadAndInstallCoreAsync: download to a temp file, verify SHA-256, install,
 * delete the temp file. Failures are logged and become Skipped rather than exceptions.
 */
using System.IO;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public class AutoUpdateService
{
    private readonly IUpdateAssetProvider _assetProvider;
    private readonly IFileDownloader _downloader;
    private readonly IHashVerifier _hashVerifier;
    private readonly IUpdateInstaller _installer;
    private readonly IRegistryService _registry;
    private readonly IAutoUpdateLogger _logger;
    private readonly ICurrentVersionProvider _versionProvider;
    private readonly IUpdateLockProvider _lockProvider;
    /// <summary>
    /// Base for resolving asset filenames; when null, the check stops after the policy test and
    /// before any network call.
    /// </summary>
    private readonly Uri? _manifestUri;

    public AutoUpdateService(
        IUpdateAssetProvider assetProvider,
        IFileDownloader downloader,
        IHashVerifier hashVerifier,
        IUpdateInstaller installer,
        IRegistryService registry,
        IAutoUpdateLogger logger,
        ICurrentVersionProvider versionProvider,
        IUpdateLockProvider lockProvider,
        Uri? manifestUri)
    {
        _assetProvider = assetProvider;
        _downloader = downloader;
        _hashVerifier = hashVerifier;
        _installer = installer;
        _registry = registry;
        _logger = logger;
        _versionProvider = versionProvider;
        _lockProvider = lockProvider;
        _manifestUri = manifestUri;
    }

    /// <summary>
    /// Returns UpdateInstalled true only after a silent install and UpdateAvailable true only for a
    /// pending offer; every other outcome, including any exception, is Skipped.
    /// </summary>
    public async Task<AutoUpdateResult> CheckAndUpdateAsync(string locale, CancellationToken ct = default)
    {
        try
        {
            // The handle is disposed when this method returns, so the lock also covers the silent
            // install below; null means someone else holds it.
            using var lockHandle = _lockProvider.TryAcquireLock();
            if (lockHandle == null)
            {
                _logger.LogInfo("Another AutoCAD instance is already performing the update check. Skipping.");
                return AutoUpdateResult.Skipped;
            }

            // Policy is read once here and reused in telemetry; only Disabled stops the check.
            var policy = _registry.GetAutoUpdatePolicy();
            if (policy == AutoUpdatePolicy.Disabled)
            {
                _logger.LogInfo("Auto-update is disabled via registry (AutoUpdatePolicy=Disabled). Skipping.");
                return AutoUpdateResult.Skipped;
            }

            if (_manifestUri == null)
            {
                _logger.LogInfo("No manifest URL configured (ACMCP_UPDATE_MANIFEST_URL unset). Skipping.");
                return AutoUpdateResult.Skipped;
            }

            _logger.LogInfo("Checking for AcMCP updates (AutoUpdatePolicy=Auto)...");

            var currentVersion = _versionProvider.GetCurrentVersion();

            AssetProviderResult fetchResult;
            // Manifest fetch failures (network, HTTP status, JSON) are logged under their own
            // message and end the check as Skipped.
            try
            {
                fetchResult = await _assetProvider.GetLatestAssetAsync(_manifestUri, currentVersion, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to fetch update manifest.", ex);
                return AutoUpdateResult.Skipped;
            }

            var asset = fetchResult.Asset;

            if (asset == null)
            {
                _logger.LogInfo($"No compatible update asset for AutoCAD {currentVersion.Major}.{currentVersion.Minor} on this platform. Skipping.");
                return AutoUpdateResult.Skipped;
            }

            // The asset's version string is parsed again here; an unparsable one ends the check.
            if (!Version.TryParse(asset.Version, out var latestVersion))
            {
                _logger.LogError($"Invalid version in manifest: '{asset.Version}'");
                return AutoUpdateResult.Skipped;
            }

            if (currentVersion >= latestVersion)
            {
                _logger.LogInfo($"AcMCP is up to date (current: {currentVersion}, available: {latestVersion}).");
                return AutoUpdateResult.Skipped;
            }

            _logger.LogInfo($"New version available: {latestVersion} (current: {currentVersion}).");

            // Detection telemetry is sent before the consent branch, so it fires for silent
            // installs and prompts alike.
            AdpTelemetry.LogData("WayPoint.AcMCPAutoUpdate.UpdateDetected", new Dictionary<string, string>
            {
                ["AcMCPAutoUpdate.CurrentVersion"] = currentVersion.ToString(),
                ["AcMCPAutoUpdate.NewVersion"] = latestVersion.ToString(),
                ["AcMCPAutoUpdate.Policy"] = policy.ToString(),
                ["AcMCPAutoUpdate.UserPreviouslyAccepted"] = _registry.HasUserAcceptedAutoUpdate() ? "True" : "False"
            });

            // Filename is resolved relative to the manifest URL: a bare name replaces the
            // manifest's last path segment, while an absolute URL in Filename is used as is.
            var downloadUrl = new Uri(_manifestUri, asset.Filename).ToString();

            // Consent stored in the registry skips the prompt; the install still runs under the
            // lock taken above.
            if (_registry.HasUserAcceptedAutoUpdate())
            {
                _logger.LogInfo($"Auto-update previously accepted by user. Installing {asset.Version} silently...");
                return await DownloadAndInstallCoreAsync(downloadUrl, asset.Version, asset.Sha256, ct);
            }

            // No consent yet: return an offer with banner text chosen for the locale; nothing is
            // downloaded until AcknowledgeAndInstallAsync is called.
            var bannerContent = HttpUpdateAssetProvider.SelectBannerContent(fetchResult.Banner, locale);
            _logger.LogInfo($"Prompting user to accept auto-update for version {asset.Version} (locale: {locale}).");
            return new AutoUpdateResult(
                UpdateInstalled: false,
                UpdateAvailable: true,
                AvailableVersion: asset.Version,
                DownloadUrl: downloadUrl,
                Sha256: asset.Sha256,
                Banner: bannerContent);
        }
        catch (Exception ex)
        {
            // Lock, registry or verifier errors and cancellation all end up here or in the inner
            // catches, and are reported as Skipped.
            _logger.LogError("Unexpected error during auto-update check.", ex);
            return AutoUpdateResult.Skipped;
        }
    }

    /// <summary>
    /// Consent is stored before the policy and lock checks, so even when this call installs
    /// nothing, later checks take the silent-install path. The install result is not returned.
    /// </summary>
    public async Task AcknowledgeAndInstallAsync(string downloadUrl, string version, string sha256, CancellationToken ct = default)
    {
        try
        {
            _registry.SetUserAcceptedAutoUpdate();
            _logger.LogInfo("User accepted auto-update.");

            AdpTelemetry.LogData("WayPoint.AcMCPAutoUpdate.UpdateAccepted", new Dictionary<string, string>
            {
                ["AcMCPAutoUpdate.NewVersion"] = version,
                ["AcMCPAutoUpdate.Policy"] = _registry.GetAutoUpdatePolicy().ToString()
            });

            // Policy is re-read because it may have changed since the offer; Disabled blocks the
            // install but leaves the stored consent in place.
            if (_registry.GetAutoUpdatePolicy() == AutoUpdatePolicy.Disabled)
            {
                _logger.LogInfo("Auto-update disabled by policy. Skipping install after acceptance.");
                AdpTelemetry.LogData("WayPoint.AcMCPAutoUpdate.UpdateFailed", new Dictionary<string, string>
                {
                    ["AcMCPAutoUpdate.NewVersion"] = version,
                    ["AcMCPAutoUpdate.Policy"] = AutoUpdatePolicy.Disabled.ToString(),
                    ["AcMCPAutoUpdate.FailReason"] = "PolicyDisabled"
                });
                return;
            }

            // If another holder has the lock, this install is dropped and nothing here retries it.
            using var lockHandle = _lockProvider.TryAcquireLock();
            if (lockHandle == null)
            {
                _logger.LogInfo("Another AutoCAD instance is already installing the update. Skipping.");
                return;
            }

            // Success or failure is visible only through the log and telemetry.
            await DownloadAndInstallCoreAsync(downloadUrl, version, sha256, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError("Unexpected error during acknowledgment install.", ex);
        }
    }

    /// <summary>
    /// Each failing stage logs, sends UpdateFailed telemetry with its own reason and returns
    /// Skipped.
    /// </summary>
    private async Task<AutoUpdateResult> DownloadAndInstallCoreAsync(
        string downloadUrl, string version, string sha256, CancellationToken ct)
    {
        string tempZipPath;
        try
        {
            // If this fails no temp path exists, so the cleanup in the finally below is never
            // reached.
            tempZipPath = await _downloader.DownloadToTempAsync(downloadUrl, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to download update package.", ex);
            AdpTelemetry.LogData("WayPoint.AcMCPAutoUpdate.UpdateFailed", new Dictionary<string, string>
            {
                ["AcMCPAutoUpdate.NewVersion"] = version,
                ["AcMCPAutoUpdate.Policy"] = _registry.GetAutoUpdatePolicy().ToString(),
                ["AcMCPAutoUpdate.FailReason"] = "DownloadFailed"
            });
            return AutoUpdateResult.Skipped;
        }

        // From here the downloaded file is deleted on every exit: failed verification, successful
        // install, or a thrown exception.
        try
        {
            // An exception from the verifier itself is not caught here; it reaches the caller's
            // catch after the temp file is deleted.
            if (!_hashVerifier.VerifySha256(tempZipPath, sha256))
            {
                _logger.LogError("Hash verification failed. The downloaded package may be corrupted or tampered with.");
                AdpTelemetry.LogData("WayPoint.AcMCPAutoUpdate.UpdateFailed", new Dictionary<string, string>
                {
                    ["AcMCPAutoUpdate.NewVersion"] = version,
                    ["AcMCPAutoUpdate.Policy"] = _registry.GetAutoUpdatePolicy().ToString(),
                    ["AcMCPAutoUpdate.FailReason"] = "HashVerificationFailed"
                });
                return AutoUpdateResult.Skipped;
            }

            _logger.LogInfo($"Hash verified. Installing version {version}...");

            try
            {
                // The installer gets the temp zip path and must be done with it on return, because
                // the file is deleted right after.
                await _installer.InstallAsync(tempZipPath, version, ct);
                _logger.LogInfo($"Successfully installed AcMCP {version}. Changes take effect on next AutoCAD launch.");
                AdpTelemetry.LogData("WayPoint.AcMCPAutoUpdate.UpdateInstalled", new Dictionary<string, string>
                {
                    ["AcMCPAutoUpdate.InstalledVersion"] = version,
                    ["AcMCPAutoUpdate.Policy"] = _registry.GetAutoUpdatePolicy().ToString()
                });
                return new AutoUpdateResult(UpdateInstalled: true, InstalledVersion: version);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to install version {version}.", ex);
                AdpTelemetry.LogData("WayPoint.AcMCPAutoUpdate.UpdateFailed", new Dictionary<string, string>
                {
                    ["AcMCPAutoUpdate.NewVersion"] = version,
                    ["AcMCPAutoUpdate.Policy"] = _registry.GetAutoUpdatePolicy().ToString(),
                    ["AcMCPAutoUpdate.FailReason"] = "InstallFailed"
                });
                return AutoUpdateResult.Skipped;
            }
        }
        finally
        {
            TryDeleteTemp(tempZipPath);
        }
    }

    /// <summary>
    /// Deletion errors, such as a file still held open, are swallowed so cleanup cannot change the
    /// returned result.
    /// </summary>
    private static void TryDeleteTemp(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); } catch { /* best-effort */ }
    }
}
