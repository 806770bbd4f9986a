namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System;
using System.Threading;

public class NamedMutexUpdateLockProvider : IUpdateLockProvider
{
    public IDisposable? TryAcquireLock()
    {
        // The Global prefix shares the lock across all sessions on the machine, so only one update
        // pass runs at a time.
        var mutex = new Mutex(false, "Global\\AcMCP_AutoUpdate");
        try
        {
            // A zero timeout never blocks; a held lock means another pass is running and this one
            // is skipped.
            if (!mutex.WaitOne(0))
            {
                mutex.Dispose();
                return null;
            }

            return new MutexHandle(mutex);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still grants ownership to this thread, so the pass may go ahead.
            return new MutexHandle(mutex);
        }
        catch
        {
            mutex.Dispose();
            return null;
        }
    }

    private sealed class MutexHandle : IDisposable
    {
        private readonly Mutex _mutex;
        private bool _disposed;

        public MutexHandle(Mutex mutex)
        {
            _mutex = mutex;
        }

        /// <summary>
        /// Dispose may be called more than once; only the first call releases and disposes the
        /// mutex.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            try
            {
                // Release throws if the calling thread does not own the mutex; that is ignored so
                // the handle is still disposed.
                _mutex.ReleaseMutex();
            }
            catch { }

            _mutex.Dispose();
        }
    }
}
