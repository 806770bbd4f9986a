namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System;

/// <summary>
/// Abstraction for acquiring a lock to serialize auto-update passes across sessions.
/// Considered part of the testing seam: use a test implementation to independently
/// test AutoUpdateService without loading or executing AutoCAD.
/// </summary>
public interface IUpdateLockProvider
{
    /// <summary>
    /// Attempts to acquire the lock. Returns an IDisposable to release on Dispose.
    /// Returns null if the lock cannot be acquired (e.g., another session holds it).
    /// </summary>
    IDisposable? TryAcquireLock();
}
