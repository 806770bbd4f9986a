/*
 * Appends timestamped INFO and ERROR lines to one file and rotates it to a single backup once it
 * reaches the size cap. Writes and rotation swallow their own errors, so logging cannot interrupt
 * an update.
 */
using System.IO;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public class FileAutoUpdateLogger : IAutoUpdateLogger
{
    private const long MaxLogBytes = 1 * 1024 * 1024; // 1 MB — keep log bounded so silent update failures can't fill the disk
    private readonly string _logFilePath;
    /// <summary>
    /// Serializes writes and rotation within this logger instance; other processes writing the same
    /// file are not coordinated.
    /// </summary>
    private readonly object _lock = new();

    public FileAutoUpdateLogger(string logFilePath)
    {
        _logFilePath = logFilePath;
    }

    public void LogInfo(string message) => Write("INFO", message, null);

    public void LogError(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private void Write(string level, string message, Exception? ex)
    {
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        var line = ex == null
            ? $"[{timestamp} UTC] [{level}] {message}"
            : $"[{timestamp} UTC] [{level}] {message} → {ex.GetType().Name}: {ex.Message}";

        try
        {
            lock (_lock)
            {
                // The directory is ensured on every write, not only at construction.
                var dir = Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Rotation runs before appending, so the file can reach the cap plus one line
                // before being moved aside.
                RotateIfNeeded();
                File.AppendAllText(_logFilePath, line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // Never let logging fail a caller's flow.
        }
    }

    private void RotateIfNeeded()
    {
        if (!File.Exists(_logFilePath)) return;
        var info = new FileInfo(_logFilePath);
        // At exactly 1,048,576 bytes the file is rotated; one byte less and the next line is
        // simply appended.
        if (info.Length < MaxLogBytes) return;

        // ChangeExtension turns update.log into update.1.log; the previous backup is deleted
        // first, so only one backup is kept.
        var rotated = Path.ChangeExtension(_logFilePath, ".1.log");
        try
        {
            if (File.Exists(rotated))
                File.Delete(rotated);
            File.Move(_logFilePath, rotated);
        }
        catch
        {
            // Rotation is a best-effort optimization.
        }
    }
}
