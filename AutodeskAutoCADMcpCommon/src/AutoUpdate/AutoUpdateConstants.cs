namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

/// <summary>
/// Per-user locations of the auto-update: its log, and the plug-in folder that installed bundles
/// go under (the installer stages beside it, in its parent folder). The folders need not exist
/// yet: the logger and the installer create them.
/// </summary>
public static class AutoUpdateConstants
{
    public static string LogFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AcMCP", "AutoUpdate.log");

    public static string PerUserInstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AcMCP", "ApplicationPlugins");
}
