namespace SeldeVel.Client.Services;

/// <summary>
/// Folds a burst of refresh requests into one run: a request waits the delay, then runs the refresh
/// after any run already going; requests arriving before that run starts share it.
/// </summary>
public sealed class RefreshCoalescer
{
    private readonly Func<Task> _refresh;
    private readonly TimeSpan _delay;
    private readonly object _gate = new();
    private Task? _pending;
    private Task _last = Task.CompletedTask;

    public RefreshCoalescer(Func<Task> refresh, TimeSpan delay)
    {
        _refresh = refresh;
        _delay = delay;
    }

    public Task RequestAsync()
    {
        lock (_gate)
        {
            // A request made while a run is still waiting joins that run.
            if (_pending is not null) return _pending;
            _pending = RunAfterAsync(_last);
            _last = _pending;
            return _pending;
        }
    }

    private async Task RunAfterAsync(Task previous)
    {
        // Yield first so that nothing below runs inside RequestAsync's lock.
        await Task.Yield();
        await Task.Delay(_delay);
        // Waits for the previous run. Its failure is ignored here and is seen by that run's own
        // callers.
        try { await previous; }
        catch (Exception) { }
        // Cleared before the refresh runs, so a request made during the refresh queues a new run
        // after this one.
        lock (_gate) _pending = null;
        await _refresh();
    }
}
