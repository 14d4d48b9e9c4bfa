/*
 * Waits a given number of milliseconds on a Windows high-resolution waitable timer and also wakes
 * when the token is canceled. The constructor tries to create the timer through a backend (the
 * kernel32 one by default), records the chosen strategy and reports it to the optional callback. A
 * creation failure, or a token that cannot be canceled, leaves the waiter on the fallback
 * strategy. TryWait arms the timer and blocks on both the token's handle and the timer; once
 * arming fails, the timer is released and TryWait returns false from then on.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed class PistaPrecisionWaiter : IDisposable
{
    private readonly CancellationToken _token;
    private readonly IPistaWaitTimerBackend _backend;
    private readonly Action<PistaWaitStrategy, int>? _onStrategy;
    /// <summary>
    /// Slot 0 holds the cancellation handle and slot 1 the timer, in the order WaitAny receives
    /// them.
    /// </summary>
    private readonly WaitHandle?[] _handles = new WaitHandle?[2];
    private WaitHandle? _timer;
    /// <summary>
    /// The first Dispose sets this to 1 through Interlocked.Exchange, which makes later calls
    /// no-ops.
    /// </summary>
    private int _disposed;

    public PistaWaitStrategy Strategy { get; private set; } = PistaWaitStrategy.TaskDelayFallback;
    public int FallbackError { get; private set; }

    public PistaPrecisionWaiter(CancellationToken token,
        IPistaWaitTimerBackend? backend = null, Action<PistaWaitStrategy, int>? onStrategy = null)
    {
        _token = token;
        _backend = backend ?? NativeBackend.Instance;
        _onStrategy = onStrategy;
        if (!token.CanBeCanceled) { Fallback(0); return; }
        _handles[0] = token.WaitHandle;
        int error;
        WaitHandle? timer = null;
        bool ok;
        // Backend exceptions count as failure with error -1, so setting up the timer never makes
        // the constructor throw.
        try { ok = _backend.TryCreate(out timer, out error); }
        catch (Exception) { ok = false; error = -1; }
        // A backend that reports success but returns a null timer is treated as a failure; a timer
        // returned together with a false result is disposed.
        if (!ok || timer is null) { timer?.Dispose(); Fallback(error); return; }
        _timer = timer;
        _handles[1] = timer;
        Strategy = PistaWaitStrategy.NativeHighResolutionTimer;
        _onStrategy?.Invoke(Strategy, 0);
    }

    internal bool TimerReleased => _timer is null;

    /// <summary>
    /// Also called after construction: it releases any timer, so Strategy switches permanently to
    /// the fallback and the callback receives the error code.
    /// </summary>
    private void Fallback(int error)
    {
        Strategy = PistaWaitStrategy.TaskDelayFallback;
        FallbackError = error;
        var timer = _timer;
        _timer = null;
        _handles[1] = null;
        timer?.Dispose();
        _onStrategy?.Invoke(Strategy, error);
    }

    public bool TryWait(int milliseconds)
    {
        if (_timer is null) return false;
        _token.ThrowIfCancellationRequested();
        int error;
        bool ok;
        // A negative due time is relative and counted in 100-nanosecond units, so 5 ms becomes
        // -50,000.
        try { ok = _backend.TrySet(_timer, -(long)milliseconds * 10_000, out error); }
        catch (Exception) { ok = false; error = -1; }
        if (!ok) { Fallback(error); return false; }
        // Returns when either the timer fires or the token is canceled; the cancellation check
        // after it turns the canceled case into an OperationCanceledException.
        WaitHandle.WaitAny(_handles);
        _token.ThrowIfCancellationRequested();
        return true;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        var timer = _timer;
        _timer = null;
        _handles[1] = null;
        timer?.Dispose();
    }

    private sealed class NativeBackend : IPistaWaitTimerBackend
    {
        public static readonly NativeBackend Instance = new();
        /// <summary>
        /// These are the flag and access rights passed to CreateWaitableTimerExW, as their names
        /// give them; the timer must be both waitable and settable.
        /// </summary>
        private const uint HighResolution = 0x00000002;
        private const uint Synchronize = 0x00100000;
        private const uint ModifyState = 0x00000002;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimerEx(SafeWaitHandle timer, ref long dueTime, int period,
            IntPtr completionRoutine, IntPtr argument, IntPtr wakeContext, uint tolerableDelay);

        public bool TryCreate(out WaitHandle? timer, out int error)
        {
            var handle = CreateWaitableTimerExW(IntPtr.Zero, null, HighResolution, Synchronize | ModifyState);
            if (handle.IsInvalid) { error = Marshal.GetLastWin32Error(); handle.Dispose(); timer = null; return false; }
            error = 0; timer = new TimerHandle(handle); return true;
        }

        public bool TrySet(WaitHandle timer, long relativeDueTime100ns, out int error)
        {
            error = 0;
            if (SetWaitableTimerEx(timer.SafeWaitHandle, ref relativeDueTime100ns, 0,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0)) return true;
            error = Marshal.GetLastWin32Error(); return false;
        }

        /// <summary>
        /// Wraps the native handle so it can be placed in a WaitHandle array.
        /// </summary>
        private sealed class TimerHandle : WaitHandle { public TimerHandle(SafeWaitHandle handle) { SafeWaitHandle = handle; } }
    }
}
