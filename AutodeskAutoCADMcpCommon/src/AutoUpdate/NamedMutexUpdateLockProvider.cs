namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

using System;
using System.Threading;

public class NamedMutexUpdateLockProvider : IUpdateLockProvider
{
    public IDisposable? TryAcquireLock()
    {
        // A mutex belongs to the thread that took it, while callers release the lock after awaits,
        // on another thread: a thread of its own takes the mutex, holds it, and releases it.
        IDisposable? handle = null;
        using var tried = new ManualResetEventSlim();
        new Thread(() =>
        {
            handle = Acquire();
            tried.Set();
            (handle as MutexHandle)?.HoldUntilDisposed();
        }) { IsBackground = true }.Start();
        tried.Wait();
        return handle;
    }

    private static IDisposable? Acquire()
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
        private readonly Thread _owner = Thread.CurrentThread;
        private readonly ManualResetEventSlim _releaseRequested = new();
        private bool _disposed;

        public MutexHandle(Mutex mutex)
        {
            _mutex = mutex;
        }

        /// <summary>Runs on the owning thread until Dispose, then releases the mutex there.</summary>
        public void HoldUntilDisposed()
        {
            _releaseRequested.Wait();
            try
            {
                _mutex.ReleaseMutex();
            }
            catch { }

            _mutex.Dispose();
        }

        /// <summary>
        /// Dispose may be called more than once; only the first call has the owning thread release
        /// and dispose the mutex.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Returns once the owning thread has released the mutex, so the lock is free again.
            _releaseRequested.Set();
            _owner.Join();
        }
    }
}
