/*
 * Reads the machine-wide auto-update policy from HKLM, and reads or writes the per-user acceptance
 * flag in HKCU under the same subkey path. Every method swallows registry failures: reads fall
 * back to defaults, and writes are quietly skipped.
 */
using Microsoft.Win32;
using System;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public class WindowsRegistryService : IRegistryService
{
    public AutoUpdatePolicy GetAutoUpdatePolicy()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD MCP Server\AutoUpdate");
            var value = key?.GetValue("AutoUpdatePolicy");
            // Only an int that matches a defined member counts; a missing key, a string value or 3
            // all yield Auto.
            if (value is int intValue && Enum.IsDefined(typeof(AutoUpdatePolicy), intValue))
            {
                return (AutoUpdatePolicy)intValue;
            }
            return AutoUpdatePolicy.Auto; // default
        }
        catch
        {
            return AutoUpdatePolicy.Auto; // default
        }
    }

    public bool HasUserAcceptedAutoUpdate()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD MCP Server\AutoUpdate");
            var value = key?.GetValue("AutoUpdateAccepted");
            // Any nonzero int means accepted; a missing key or non-int value means not.
            return value is int intValue && intValue != 0;
        }
        catch
        {
            return false;
        }
    }

    public void SetUserAcceptedAutoUpdate()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Autodesk\AutoCAD MCP Server\AutoUpdate");
            key?.SetValue("AutoUpdateAccepted", 1, RegistryValueKind.DWord);
        }
        catch (Exception)
        {
            // Swallow all exceptions (permissions, etc.)
        }
    }
}
