namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System;

/// <summary>
/// Abstraction for logging during the auto-update pass.
/// Considered part of the testing seam: use a test implementation to independently
/// test AutoUpdateService without loading or executing AutoCAD.
/// </summary>
public interface IAutoUpdateLogger
{
    void LogInfo(string message);
    /// <summary>
    /// The exception is optional so failures that have no exception can still be logged.
    /// </summary>
    void LogError(string message, Exception? ex = null);
}
