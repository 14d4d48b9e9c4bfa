using System.Threading;

namespace SeldeVel.Client;

/// <summary>
/// One Client per user session: the first launch holds a named mutex and listens on a named event; a later
/// launch finds the mutex taken, signals the event so the first one comes to the front, and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\SeldeVel.Client.Instance";
    private const string ActivationEventName = @"Local\SeldeVel.Client.Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private readonly ManualResetEvent _stop = new(false);
    private Thread? _listener;

    private SingleInstance(Mutex mutex, bool isPrimary, EventWaitHandle activation)
    {
        _mutex = mutex;
        IsPrimary = isPrimary;
        _activation = activation;
    }

    /// <summary>True for the launch that owns the instance; false when another Client already runs.</summary>
    public bool IsPrimary { get; }

    public static SingleInstance Acquire()
    {
        // WaitOne(0) tests for ownership without blocking the launch.
        var mutex = new Mutex(initiallyOwned: false, MutexName);
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        // AutoReset: each Set wakes the listener once, giving one activation per later launch.
        var activation = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
        return new SingleInstance(mutex, owned, activation);
    }

    /// <summary>Asks the running Client to show its window.</summary>
    public void ActivatePrimary() => _activation.Set();

    /// <summary>
    /// Runs <paramref name="onActivated"/> on a background thread each time a later launch asks to be shown,
    /// until this instance is disposed.
    /// </summary>
    public void ListenForActivation(Action onActivated)
    {
        _listener = new Thread(() =>
        {
            var handles = new WaitHandle[] { _stop, _activation };
            // Index 0 is the stop event and ends the loop. WaitAny reports the lowest signalled
            // index, so stop wins over a pending activation.
            while (WaitHandle.WaitAny(handles) == 1)
                onActivated();
        })
        {
            IsBackground = true,
            Name = "SeldeVel single instance",
        };
        _listener.Start();
    }

    public void Dispose()
    {
        _stop.Set();
        _listener?.Join();
        // Only the owning launch may release. A later launch never held the mutex.
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
        _activation.Dispose();
        _stop.Dispose();
    }
}
