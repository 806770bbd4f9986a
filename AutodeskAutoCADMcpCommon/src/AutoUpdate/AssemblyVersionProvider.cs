namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

/// <summary>
/// The installed version is the version of the plug-in's own assembly.
/// </summary>
public class AssemblyVersionProvider : ICurrentVersionProvider
{
    public Version GetCurrentVersion() =>
        typeof(AssemblyVersionProvider).Assembly.GetName().Version ?? new Version(0, 0);
}
