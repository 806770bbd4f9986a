using Autodesk.AutoCAD.Mcp.Common.AutoUpdate;
using Xunit;

namespace PluginTests;

/// <summary>
/// The auto-update: a palette launch in the host runner checks the update site and posts the banner;
/// then the rules it rests on, through AutoUpdateService with its real parts. The plug-in's version
/// is 1.0.0.0. One class: the update lock is one per machine, so these tests must not overlap.
/// </summary>
public class AutoUpdateTests
{
    [Fact]
    public void PaletteLaunchFindsANewerVersionAndPostsItsBanner()
    {
        using var server = new UpdateServer("1.0.1", [("win32_x64", "1.0.1")], new() { ["en-US"] = "A new version is ready." });
        string home = Directory.CreateTempSubdirectory().FullName;

        var (exitCode, output) = HostProcess.RunUntil(
            "@paletteLaunch {\"hwnd\":0,\"locale\":\"en-US\",\"theme\":\"light\"}\n",
            "[host] exception in posted call",
            new Dictionary<string, string>
            {
                ["XDG_DATA_HOME"] = Path.Combine(home, "data"),
                ["XDG_CONFIG_HOME"] = Path.Combine(home, "config"),
                ["ACMCP_UPDATE_MANIFEST_URL"] = server.ManifestUri.ToString(),
            });

        Assert.Equal(0, exitCode);
        string log = File.ReadAllText(Path.Combine(home, "data", "AcMCP", "AutoUpdate.log"));
        Assert.Contains("Checking for AcMCP updates", log);
        Assert.Contains("Prompting user to accept auto-update for version 1.0.1 (locale: en-US).", log);
        Assert.Contains("""[telemetry] WayPoint.AcMCPAutoUpdate.UpdateDetected {"AcMCPAutoUpdate.CurrentVersion":"1.0.0.0","AcMCPAutoUpdate.NewVersion":"1.0.1""", output);
        // The banner is posted to the UI thread; WPF is absent here, so its window cannot load and the host reports that.
        int shown = output.IndexOf("""[telemetry] WayPoint.AcMCPAutoUpdate.BannerShown {"AcMCPAutoUpdate.NewVersion":"1.0.1""");
        Assert.True(shown >= 0 && output.IndexOf("[host] exception in posted call: Could not load file or assembly 'PresentationFramework", shown) > shown, output);
        // Nothing is installed before the user acknowledges the banner.
        Assert.False(Directory.Exists(Path.Combine(home, "config", "AcMCP")));
    }

    [Theory]
    [InlineData("1.0.1 1.0.3 1.0.2 1.1.5 2.0.9", "1.0.3")] // the highest of the running Major.Minor
    [InlineData("1.0.1 mac_arm64:1.0.5", "1.0.1")]         // another platform's asset is not looked at
    [InlineData("1.0.0.0 0.9.9", null)]                    // the running version or older: nothing offered
    [InlineData("1.1.0 2.0.1", null)]                      // another Major.Minor: nothing offered
    public async Task OnlyANewerBuildOfTheRunningMajorMinorIsOffered(string versions, string? offered)
    {
        var assets = versions.Split(' ').Select(v => v.Contains(':') ? (v.Split(':')[0], v.Split(':')[1]) : ("win32_x64", v)).ToArray();
        using var server = new UpdateServer("1.0.1", assets, new() { ["en-US"] = "Update" });

        var result = await Service(server, Directory.CreateTempSubdirectory().FullName).CheckAndUpdateAsync("en-US");

        Assert.Equal(offered != null, result.UpdateAvailable);
        Assert.Equal(offered, result.AvailableVersion);
    }

    [Theory]
    [InlineData("fr-FR", "fr-FR text")]
    [InlineData("de-AT", "de text")]    // the language alone
    [InlineData("ja-JP", "en-US text")] // neither: en-US
    public async Task TheBannerTextFallsBackFromLocaleToLanguageToEnglish(string locale, string description)
    {
        using var server = new UpdateServer("1.0.1", [("win32_x64", "1.0.1")],
            new() { ["de"] = "de text", ["en-US"] = "en-US text", ["fr-FR"] = "fr-FR text" });

        var result = await Service(server, Directory.CreateTempSubdirectory().FullName).CheckAndUpdateAsync(locale);

        Assert.Equal(description, result.Banner?.Description);
    }

    [Fact]
    public async Task AcknowledgingInstallsTheBundleOnlyWhenItsHashMatches()
    {
        using var server = new UpdateServer("1.0.1", [("win32_x64", "1.0.1")], new() { ["en-US"] = "Update" });
        string folder = Directory.CreateTempSubdirectory().FullName;
        string root = Path.Combine(folder, "ApplicationPlugins");
        var service = Service(server, folder);
        var offer = await service.CheckAndUpdateAsync("en-US");

        string telemetry = await Telemetry(() => service.AcknowledgeAndInstallAsync(offer.DownloadUrl!, offer.AvailableVersion!, new string('0', 64)));
        Assert.Contains("""[telemetry] WayPoint.AcMCPAutoUpdate.UpdateFailed {"AcMCPAutoUpdate.NewVersion":"1.0.1","AcMCPAutoUpdate.Policy":"Auto","AcMCPAutoUpdate.FailReason":"HashVerificationFailed"}""", telemetry);
        Assert.False(Directory.Exists(root));

        telemetry = await Telemetry(() => service.AcknowledgeAndInstallAsync(offer.DownloadUrl!, offer.AvailableVersion!, offer.Sha256!));
        Assert.Contains("[telemetry] WayPoint.AcMCPAutoUpdate.UpdateInstalled", telemetry);
        Assert.Equal("payload", File.ReadAllText(Path.Combine(root, "X.bundle", "Contents", "1.0.1", "payload.txt")));
        Assert.True(File.Exists(Path.Combine(root, "X.bundle", "PackageContents.xml")));
        Assert.Equal(["ApplicationPlugins", "log"], Directory.GetDirectories(folder).Select(Path.GetFileName).Order()); // staging removed
    }

    /// <summary>The factory's parts, with the log and the install root in the given folder.</summary>
    private static AutoUpdateService Service(UpdateServer server, string folder) => new(
        new HttpUpdateAssetProvider(new HttpClient()),
        new HttpFileDownloader(new HttpClient()),
        new Sha256HashVerifier(),
        new ZipUpdateInstaller(Path.Combine(folder, "ApplicationPlugins")),
        new WindowsRegistryService(),
        new FileAutoUpdateLogger(Path.Combine(folder, "log", "AutoUpdate.log")),
        new AssemblyVersionProvider(),
        new NamedMutexUpdateLockProvider(),
        server.ManifestUri);

    /// <summary>Runs the action and returns the analytics events it printed (the host's analytics stand-in prints to the console outside the runner).</summary>
    private static async Task<string> Telemetry(Func<Task> action)
    {
        var saved = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { await action(); }
        finally { Console.SetOut(saved); }
        return writer.ToString();
    }
}
