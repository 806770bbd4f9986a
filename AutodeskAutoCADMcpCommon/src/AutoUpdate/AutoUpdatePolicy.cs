namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

/// <summary>
/// Policy controlling application auto-update behavior.
/// </summary>
public enum AutoUpdatePolicy
{
    /// <summary>
    /// Automatic updates.
    /// </summary>
    Auto = 1,

    /// <summary>
    /// Auto update is disabled.
    /// </summary>
    Disabled = 2
}
