// The CAD host's UI thread, played by the host runner: one thread that runs posted work in
// order under its own SynchronizationContext and raises Application.Idle when its queue runs dry.
using System.Collections.Concurrent;

namespace HostRunner;

public sealed class UiLoop : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback callback, object? state)> _queue = new();
    private readonly Thread _thread;
    private readonly Action<Exception> _onError;
    private readonly Action<int> _onBusyChange;

    public UiLoop(Action<Exception> onError, Action<int> onBusyChange)
    {
        _onError = onError;
        _onBusyChange = onBusyChange;
        _thread = new Thread(Run) { IsBackground = true, Name = "Host UI" };
        _thread.Start();
    }

    public bool IsUiThread => Thread.CurrentThread == _thread;

    public override void Post(SendOrPostCallback d, object? state)
    {
        _onBusyChange(+1);
        _queue.Add((d, state));
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsUiThread)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ =>
        {
            try { d(state); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        }, null);
        done.Wait();
        if (error != null) throw error;
    }

    public override SynchronizationContext CreateCopy() => this;

    public void Complete() => _queue.CompleteAdding();

    public void Join() => _thread.Join();

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            try
            {
                callback(state);
                if (_queue.Count == 0)
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseIdle();
            }
            catch (Exception e)
            {
                // A host's UI loop reports an exception from posted work and goes on.
                _onError(e);
            }
            finally
            {
                _onBusyChange(-1);
            }
        }
    }
}
