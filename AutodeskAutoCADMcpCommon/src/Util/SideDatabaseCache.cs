using System.Collections.Concurrent;
using System.Diagnostics;
using DB = Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Mcp.Common.Util
{
    /// <summary>
    /// Cache for side Database objects with timeout-based invalidation and safe database chaining.
    /// Manages file-based Database objects opened from .dwg files with automatic cleanup.
    /// </summary>
    public static class SideDatabaseCache
    {
        private class CachedDatabase : IDisposable
        {
            public DB.Database Database { get; }
            public DateTime LastAccessTime { get; set; }
            public string FilePath { get; }
            public DateTime FileLastWriteTime { get; }
            public TimeSpan Timeout { get; }
            public long EstimatedMemoryBytes { get; }

            public CachedDatabase(DB.Database database, string filePath, TimeSpan timeout, long estimatedMemoryBytes)
            {
                Database = database;
                FilePath = filePath;
                LastAccessTime = DateTime.UtcNow;
                FileLastWriteTime = File.GetLastWriteTime(filePath);
                Timeout = timeout;
                EstimatedMemoryBytes = estimatedMemoryBytes;
            }

            public bool ShouldInvalidate()
            {
                // Check timeout
                if (DateTime.UtcNow - LastAccessTime > Timeout)
                    return true;

                // Check file modification
                try
                {
                    return File.GetLastWriteTime(FilePath) != FileLastWriteTime;
                }
                catch
                {
                    return true; // File no longer accessible
                }
            }

            public void UpdateAccessTime()
            {
                LastAccessTime = DateTime.UtcNow;
            }

            public void Dispose()
            {
                if (!_disposed)
                {
                    try
                    {
                        Database?.Dispose();
                        // Decrement total cache memory when disposing
                        Interlocked.Add(ref _totalCacheMemoryBytes, -EstimatedMemoryBytes);
                    }
                    catch (Exception) { /* Ignore disposal errors */ }
                    _disposed = true;
                }
            }

            private bool _disposed = false;
        }

        private static Timer _cleanupTimer;
        private static readonly ConcurrentDictionary<string, CachedDatabase> _cache = new();
        private static readonly object _cleanupLock = new();
        private static volatile bool _cleanupPending = false;

        /// <summary>
        /// Default timeout for cached databases (default: 5 minutes)
        /// </summary>
        public static TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Interval for periodic cleanup of expired databases (default: 2 minutes)
        /// </summary>
        public static TimeSpan CleanupInterval { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Maximum number of cached databases (default: 10)
        /// </summary>
        public static int MaxCacheSize { get; set; } = 10;

        /// <summary>
        /// Maximum total memory usage for cached databases in MB (default: 2048 MB = 2 GB)
        /// </summary>
        public static long MaxSideDatabaseMemoryMB { get; set; } = 2048;

        /// <summary>
        /// Current total memory usage of all cached databases in MB
        /// </summary>
        public static long CurrentMemoryUsageMB => _totalCacheMemoryBytes / (1024 * 1024);

        /// <summary>
        /// Total memory used by all cached databases in bytes
        /// </summary>
        private static long _totalCacheMemoryBytes = 0;

        /// <summary>
        /// Gets the current process memory usage (private bytes)
        /// </summary>
        private static long GetProcessMemory()
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                process.Refresh(); // Ensure we get the latest value
                return process.PrivateMemorySize64;
            }
            catch
            {
                return GC.GetTotalMemory(false);
            }
        }

        /// <summary>
        /// Safely removes and disposes a cached database by path
        /// </summary>
        private static bool RemoveCachedDatabase(string normalizedPath)
        {
            if (_cache.TryRemove(normalizedPath, out var cached))
            {
                cached.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts periodic cleanup of expired database cache entries
        /// </summary>
        public static void StartPeriodicCleanup()
        {
            if (_cleanupTimer != null) return;

            _cleanupTimer = new Timer(OnCleanupTimer, null, CleanupInterval, CleanupInterval);
        }

        /// <summary>
        /// Stops periodic cleanup of database cache
        /// </summary>
        public static void StopPeriodicCleanup()
        {
            _cleanupTimer?.Dispose();
            _cleanupTimer = null;
        }

        /// <summary>
        /// Timer callback for periodic cleanup - defers to main thread to avoid Multiple thread context required exception
        /// </summary>
        private static void OnCleanupTimer(object state)
        {
            try
            {
                // Prevent multiple cleanup operations from running simultaneously
                if (_cleanupPending) return;
                _cleanupPending = true;

                // Defer cleanup to main thread to avoid any AutoCAD context issues
                EventHandler? idleHandler = null;
                idleHandler = (sender, e) =>
                {
                    try
                    {
                        // Defer cleanup to main thread to avoid "Multiple thread context required" exception
                        // CleanupExpiredEntries itself does not throw - exceptions inside deferred callback
                        // don't propagate to the timer thread, preventing "Exception in callback"
                        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.IsApplicationContext)
                        {
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(_ =>
                            {
                                CleanupExpiredEntries();
                                return Task.CompletedTask;
                            }, null);
                        }
                        else
                        {
                            CleanupExpiredEntries();
                        }
                    }
                    catch (Exception)
                    {
                        // Post idle unwinds through AutoCAD's C++ boundary
                    }
                    finally
                    {
                        _cleanupPending = false;
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= idleHandler;
                    }
                };

                // Add handler to run in main thread context
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += idleHandler;
            }
            catch (Exception)
            {
                // Catch any immediate exceptions (e.g., timer disposed)
                _cleanupPending = false;
            }
        }

        /// <summary>
        /// Gets or creates a Database for the specified file path.
        /// CRITICAL: All Database operations must be within document lock protection.
        /// </summary>
        public static DB.Database GetDatabase(string filePath, TimeSpan? timeout = null)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Drawing file not found: {filePath}");

            if (_cleanupTimer == null) StartPeriodicCleanup();

            string normalizedPath = Path.GetFullPath(filePath);
            var timeoutToUse = timeout ?? DefaultTimeout;

            if (_cache.TryGetValue(normalizedPath, out var cached))
            {
                if (!cached.ShouldInvalidate())
                {
                    cached.UpdateAccessTime();
                    return cached.Database;
                }
                else
                {
                    RemoveCachedDatabase(normalizedPath);
                }
            }

            EnforceResourceLimits();

            try
            {
                // Measure memory before loading the drawing
                long memoryBefore = GetProcessMemory();

                var database = new DB.Database(false, true);
                database.ReadDwgFile(normalizedPath, DB.FileOpenMode.OpenForReadAndAllShare, false, "");

                // Resolve xrefs
                database.ResolveXrefs(true, false);

                // Measure memory after loading - this gives us the actual increase for this drawing
                long memoryAfter = GetProcessMemory();
                long estimatedMemoryBytes = Math.Max(1024 * 1024, memoryAfter - memoryBefore); // Min 1MB

                var newCached = new CachedDatabase(database, normalizedPath, timeoutToUse, estimatedMemoryBytes);

                if (_cache.TryAdd(normalizedPath, newCached))
                {
                    Interlocked.Add(ref _totalCacheMemoryBytes, estimatedMemoryBytes);
                }

                return database;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to load drawing file: {filePath}. Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Executes an action with a side Database as the current HostApplicationServices.WorkingDatabase.
        /// This provides thread-safe database switching for background operations.
        /// </summary>
        public static T WithDatabase<T>(string filePath, Func<DB.Database, T> action, TimeSpan? timeout = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            var originalDatabase = DB.HostApplicationServices.WorkingDatabase;
            var targetDatabase = GetDatabase(filePath, timeout);

            try
            {
                DB.HostApplicationServices.WorkingDatabase = targetDatabase;
                return action(targetDatabase);
            }
            finally
            {
                DB.HostApplicationServices.WorkingDatabase = originalDatabase;
            }
        }

        /// <summary>
        /// Clears all cached databases
        /// </summary>
        public static void ClearCache()
        {
            StopPeriodicCleanup();

            lock (_cleanupLock)
            {
                foreach (var kvp in _cache)
                {
                    kvp.Value.Dispose();
                }
                _cache.Clear();
                _totalCacheMemoryBytes = 0;
            }
        }

        /// <summary>
        /// Enforces resource limits by removing oldest entries
        /// </summary>
        private static void EnforceResourceLimits()
        {
            // Check both count and memory limits
            bool needsCleanup = (MaxCacheSize > 0 && _cache.Count >= MaxCacheSize) ||
                                (MaxSideDatabaseMemoryMB > 0 && CurrentMemoryUsageMB >= MaxSideDatabaseMemoryMB);

            if (!needsCleanup) return;

            // Use lock to prevent concurrent cleanup operations
            lock (_cleanupLock)
            {
                // Double-check after acquiring lock
                bool stillNeedsCleanup = (_cache.Count >= MaxCacheSize) ||
                                         (CurrentMemoryUsageMB >= MaxSideDatabaseMemoryMB);

                if (!stillNeedsCleanup) return;

                // Calculate how many and what memory needs to be freed
                int countToRemove = Math.Max(0, _cache.Count - MaxCacheSize + 1); // +1 to make room for new entry
                long memoryToFreeMB = Math.Max(0, CurrentMemoryUsageMB - MaxSideDatabaseMemoryMB + 200); // Free extra 200MB

                // Remove oldest entries to stay within limits
                var orderedEntries = _cache.OrderBy(kvp => kvp.Value.LastAccessTime).ToList();

                int removedCount = 0;
                long freedMemoryMB = 0;

                foreach (var entry in orderedEntries)
                {
                    // Check if we've freed enough
                    bool needsMoreCountFreed = countToRemove > 0 && removedCount < countToRemove;
                    bool needsMoreMemoryFreed = memoryToFreeMB > 0 && freedMemoryMB < memoryToFreeMB;

                    if (!needsMoreCountFreed && !needsMoreMemoryFreed)
                        break;

                    if (_cache.TryRemove(entry.Key, out var cached))
                    {
                        long dbMemoryMB = cached.EstimatedMemoryBytes / (1024 * 1024);
                        cached.Dispose();
                        removedCount++;
                        freedMemoryMB += dbMemoryMB;
                    }
                }
            }
        }

        /// <summary>
        /// Cleans up expired cache entries.
        /// Returns the count of entries that were removed.
        /// </summary>
        private static int CleanupExpiredEntries()
        {
            int removedCount = 0;
            lock (_cleanupLock)
            {
                var keysToRemove = new List<string>();
                foreach (var kvp in _cache)
                {
                    if (kvp.Value.ShouldInvalidate())
                    {
                        keysToRemove.Add(kvp.Key);
                    }
                }

                // Use safe removal method for cleanup
                foreach (var key in keysToRemove)
                {
                    if (RemoveCachedDatabase(key))
                    {
                        removedCount++;
                    }
                }

            }
            return removedCount;
        }
    }
}
