namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

/// <summary>
/// Abstraction for reading and writing registry values related to auto-updates.
/// Considered part of the testing seam: use a test implementation to independently
/// test AutoUpdateService without loading or executing AutoCAD.
/// </summary>
public interface IRegistryService
{
    /// <summary>
    /// Gets the current auto-update policy from HKLM.
    /// Returns the enum value of the policy in effect.
    /// </summary>
    AutoUpdatePolicy GetAutoUpdatePolicy();

    /// <summary>
    /// Checks if the user has previously accepted the auto-update policy in HKCU.
    /// </summary>
    bool HasUserAcceptedAutoUpdate();

    /// <summary>
    /// Sets the user accepted flag in HKCU.
    /// </summary>
    void SetUserAcceptedAutoUpdate();
}
