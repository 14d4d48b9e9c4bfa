using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SeldeVel.Agent.Simulators;
using SeldeVel.Agent.Telemetry.Competition;
using SeldeVel.Agent.Telemetry.Providers;
using SeldeVel.Agent.Telemetry.Providers.Ac;
using SeldeVel.Agent.Telemetry.Providers.Pista;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry;

/// <summary>
/// Background service that drives one simulator provider at a time. While none is connected it
/// scans for a running simulator every two seconds. While one is connected it polls frames every 8
/// ms for PISTA and every 16 ms for the others. The tanda is persisted on disconnect and again on
/// host shutdown.
/// </summary>
public class TelemetryOrchestrator : BackgroundService
{
    private readonly ILogger<TelemetryOrchestrator> _logger;
    private readonly ISimulatorDetector _detector;
    private readonly List<ISimulatorProvider> _providers;
    private readonly LocalWebSocketServer _wsServer;
    private readonly SessionRecorder _sessionRecorder;
    private readonly SessionSummaryDrainService _sessionDrain;
    private readonly AcExtendedCaptureAdapter _acExtendedCapture;
    private readonly CompetitiveAttemptSupervisor? _competitive;

    private ISimulatorProvider? _activeProvider;
    private SimulatorId _activeSimulatorId = SimulatorId.Unknown;
    private DateTime? _firstNullFrameAt = null;
    private int _frameCount = 0;
    /// <summary>
    /// 1 while DisconnectActiveSimulatorAsync runs its teardown; changed only through Interlocked
    /// so a second caller backs off.
    /// </summary>
    private int _disconnecting;

    // PISTA loss-path diagnostics and high-resolution poll waiting. The
    // diagnostics are owned by the provider; the orchestrator instruments only the
    // polling loop around it.
    private readonly PistaLossDiagnostics? _pistaDiagnostics;
    private int _loopActive; // 1 while the polling loop runs
    private int _exportDeferred; // set by StopAsync when the loop is still running
    private int _stopCancelled; // 1 when the host stopping token was cancelled
    /// <summary>
    /// Each entry is one retry after a failed finalize, so these three delays allow up to four
    /// attempts in total. Settable at initialization only.
    /// </summary>
    internal IReadOnlyList<TimeSpan> ShutdownRetryDelays { get; init; } =
    [
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1)
    ];

    public TelemetryOrchestrator(
        ILogger<TelemetryOrchestrator> logger,
        ISimulatorDetector detector,
        IEnumerable<ISimulatorProvider> providers,
        SessionRecorder sessionRecorder,
        SessionSummaryDrainService sessionDrain,
        AcExtendedCaptureAdapter acExtendedCapture,
        CompetitiveAttemptSupervisor? competitive = null)
    {
        _logger = logger;
        _detector = detector;
        _providers = providers.ToList();
        _sessionRecorder = sessionRecorder;
        _sessionDrain = sessionDrain;
        _acExtendedCapture = acExtendedCapture;
        _competitive = competitive;
        _wsServer = new LocalWebSocketServer(logger);
        // Taken from the first PISTA provider, if any. When none is registered this stays null and
        // every PISTA diagnostics call below becomes a no-op.
        _pistaDiagnostics = _providers.OfType<PistaControlledCaptureProvider>().FirstOrDefault()?.Diagnostics;
    }

    /// <summary>Last detector scan; driven by <see cref="ExecuteAsync"/>. Scans run at
    /// most every two seconds.</summary>
    private DateTime _lastDetectorScan = DateTime.MinValue;

    /// <summary>Simulator ids already warned about a missing provider, to avoid
    /// repeating the same warning every detector scan.</summary>
    private readonly HashSet<SimulatorId> _missingProviderLogged = new();

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting Telemetry Orchestrator...");
        // Unsubscribed in StopAsync's finally block, so a stopped orchestrator no longer forwards
        // session notifications.
        _sessionDrain.SessionAvailable += OnSessionAvailable;
        _logger.LogInformation(
            "Agent mode: {Mode}; simulator providers: {Providers}",
            Shared.LocalApp.PistaCaptureTrial.IsEnabled ? "exclusive-pista-trial" : "normal",
            string.Join(", ", _providers.Select(p => p is PistaControlledCaptureProvider c && c.RequiresNativeMode
                ? $"{p.SimulatorId}(experimental, native-mode-required)"
                : p.SimulatorId.ToString())));

        // Outside the exclusive PISTA trial, start the AC extended capture; if it
        // cannot start, shared-memory capture remains available.
        if (!Shared.LocalApp.PistaCaptureTrial.IsEnabled)
        {
            try
            {
                var captureStatus = await _acExtendedCapture.StartAsync(cancellationToken);
                _logger.LogInformation("AC personal capture mode initialized as {CaptureStatus}", captureStatus);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "AC extended capture could not start; shared-memory capture remains available");
            }
        }

        // Started before base.StartAsync, which launches ExecuteAsync, so the loop's first
        // broadcast finds the server running.
        await _wsServer.StartAsync();

        await base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// End-of-tanda persistence outcome, settled INSIDE StopAsync, so the caller that
    /// stopped the host can tell whether the tanda was saved.
    /// </summary>
    internal bool ShutdownPersistenceConfirmed { get; private set; }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping Telemetry Orchestrator...");
        // Cleared first so that a stop which throws before finalizing never reports an earlier
        // success.
        ShutdownPersistenceConfirmed = false;
        try
        {
            // This cancels the stopping token and waits for ExecuteAsync, but it can return on
            // this token's cancellation while the loop is still running. That case is why the
            // diagnostics export below may be deferred.
            await base.StopAsync(cancellationToken);

            // FinalizeForShutdownAsync retries before the disconnect block is reached,
            // so every provider is released even when persistence does not confirm.
            ShutdownPersistenceConfirmed = await FinalizeForShutdownAsync(cancellationToken);
        }
        finally
        {
            // Export the PISTA loss metrics. When the polling loop is still
            // running, the export is deferred until the loop stops.
            Volatile.Write(ref _stopCancelled, cancellationToken.IsCancellationRequested ? 1 : 0);
            // Written after _stopCancelled and before the export attempt. A loop that ends after
            // this point reads both flags and runs the export from ExecuteAsync.
            Volatile.Write(ref _exportDeferred, 1);
            ExportPistaDiagnostics();

            _sessionDrain.SessionAvailable -= OnSessionAvailable;

            // Runs even when persistence was not confirmed or StopAsync threw, so the simulator is
            // always released on shutdown.
            if (_activeProvider != null)
            {
                try { _activeProvider.Disconnect(); }
                catch (Exception ex) { _logger.LogWarning("Error disconnecting provider: " + ex.Message); }
                _activeProvider = null;
            }
            try
            {
                await _wsServer.StopAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error stopping the local WebSocket server.");
            }

            try
            {
                await _acExtendedCapture.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing AC extended capture.");
            }
        }
    }

    /// <summary>Exports the accumulated PISTA loss diagnostics. Export failures are
    /// logged and never allowed to abort the agent shutdown path.</summary>
    private void ExportPistaDiagnostics()
    {
        if (_pistaDiagnostics == null)
        {
            return;
        }

        try
        {
            var exported = _pistaDiagnostics.TryExportOnce(
                stopTokenCancelled: Volatile.Read(ref _stopCancelled) == 1,
                loopQuiescent: Volatile.Read(ref _loopActive) == 0,
                out var failure);
            if (exported)
            {
                var path = _pistaDiagnostics.ExportedPath;
                if (path != null)
                {
                    _logger.LogInformation("PISTA loss diagnostics exported to {Path}.", path);
                }
            }
            else if (_pistaDiagnostics.ExportPending)
            {
                _logger.LogWarning(
                    "PISTA loss diagnostics export deferred: the capture loop is still " +
                    "running; it exports when the loop stops.");
            }
            else
            {
                _logger.LogWarning(
                    "PISTA loss diagnostics export failed: {Failure}",
                    failure ?? _pistaDiagnostics.ExportFailure);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PISTA loss diagnostics export failed.");
        }
    }

    /// <summary>
    /// Persists the active tanda before the host stops, retrying after a failure
    /// with the delays in <see cref="ShutdownRetryDelays"/>.
    /// </summary>
    private async Task<bool> FinalizeForShutdownAsync(CancellationToken cancellationToken)
    {
        // attempt starts at 1. With three delays, failures on attempts 1 to 3 wait 250, 500 and
        // 1000 ms, and a failure on attempt 4 reaches the final catch and returns false.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await _sessionRecorder.FinalizeSessionAsync(cancellationToken);
                if (attempt > 1)
                {
                    _logger.LogInformation(
                        "Local session persistence confirmed on shutdown attempt {Attempt}.", attempt);
                }

                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(
                    "Shutdown cancelled before local session persistence was confirmed; the tanda is not saved.");
                return false;
            }
            catch (Exception ex) when (attempt <= ShutdownRetryDelays.Count)
            {
                // attempt is at most ShutdownRetryDelays.Count here, so attempt - 1 is always a
                // valid index.
                var delay = ShutdownRetryDelays[attempt - 1];
                _logger.LogWarning(ex,
                    "Shutdown attempt {Attempt} could not confirm local session persistence; retrying in {DelayMs} ms.",
                    attempt, (int)delay.TotalMilliseconds);
                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogError(
                        "Shutdown cancelled before local session persistence was confirmed; the tanda is not saved.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Local session persistence not confirmed after {Attempts} shutdown attempts; the tanda is not saved.",
                    attempt);
                return false;
            }
        }
    }

    private void OnSessionAvailable(Guid sessionId)
    {
        // Not awaited, so the event raiser is not held up by the WebSocket send.
        _ = _wsServer.BroadcastSessionAvailableAsync(sessionId);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Read by ExportPistaDiagnostics as the loopQuiescent flag. The finally block clears it on
        // every exit path, including exceptions.
        Volatile.Write(ref _loopActive, 1);
        try
        {
            await RunLoopAsync(stoppingToken);
        }
        finally
        {
            Volatile.Write(ref _loopActive, 0);

            // StopAsync deferred the export while this loop was running; export now
            // that the loop can no longer mutate the diagnostics.
            if (Volatile.Read(ref _exportDeferred) == 1)
            {
                ExportPistaDiagnostics();
            }
        }
    }

    /// <summary>
    /// Owns the high-resolution waiter for the loop's lifetime so it is disposed on
    /// every return path.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken stoppingToken)
    {
        PistaPrecisionWaiter? pistaWaiter = null;
        try
        {
            // The getter and setter let the core loop create the waiter lazily while RunLoopAsync
            // holds the reference and disposes it.
            await RunLoopCoreAsync(
                stoppingToken,
                () => pistaWaiter,
                waiter => pistaWaiter = waiter);
        }
        finally
        {
            pistaWaiter?.Dispose();
        }
    }

    private async Task RunLoopCoreAsync(
        CancellationToken stoppingToken,
        Func<PistaPrecisionWaiter?> getWaiter,
        Action<PistaPrecisionWaiter?> setWaiter)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (_activeProvider == null)
                {
                    // Detector scans are throttled to one per two seconds, while the idle loop
                    // itself wakes every second.
                    if ((DateTime.UtcNow - _lastDetectorScan).TotalSeconds >= 2)
                    {
                        _lastDetectorScan = DateTime.UtcNow;
                        var runningSim = _detector.DetectRunningSimulator();
                        if (runningSim != SimulatorId.Unknown)
                        {
                            var provider = _providers.FirstOrDefault(p => p.SimulatorId == runningSim);
                            // HashSet.Add returns false for an id already seen, so this warning
                            // appears at most once per simulator id for the orchestrator's
                            // lifetime.
                            if (provider == null && _missingProviderLogged.Add(runningSim))
                            {
                                _logger.LogWarning(
                                    "Detected running simulator {Sim} but no provider is registered; nothing is captured.",
                                    runningSim);
                            }

                            if (provider != null)
                            {
                                _logger.LogInformation($"Detected running simulator: {runningSim}. Attempting to connect...");
                                if (provider.TryConnect())
                                {
                                    _activeProvider = provider;
                                    _activeSimulatorId = runningSim;
                                    // Clears any null-frame timer left from an earlier connection
                                    // so the 8-second loss window starts fresh.
                                    _firstNullFrameAt = null;
                                    _logger.LogInformation($"Successfully connected to {runningSim} telemetry.");

                                    // PISTA: yield once and start polling immediately
                                    // instead of idling.
                                    if (provider is PistaControlledCaptureProvider)
                                    {
                                        await Task.Yield();
                                        // Skips the one-second idle delay below so PISTA polling
                                        // begins on the next pass.
                                        continue;
                                    }
                                }
                                else
                                {
                                    _logger.LogWarning($"Failed to connect to {runningSim} telemetry. Will retry.");
                                }
                            }
                        }
                    }

                    // No provider connected this pass: idle for a second rather than spinning.
                    await Task.Delay(1000, stoppingToken);
                    continue;
                }

                // PISTA's poll interval (8 ms) should be honoured precisely.
                // Only that provider opts in; the other providers keep the 16 ms
                // Task.Delay pacing.
                var isPistaPaced = _activeProvider is PistaControlledCaptureProvider;
                // For PISTA, the 8 ms interval is also the target for the high-resolution waiter
                // further down.
                var intervalMs = isPistaPaced ? 8 : 16;
                var loopStartedMs = DateTime.UtcNow;
                var diagnostics = isPistaPaced ? _pistaDiagnostics : null;
                // Stopwatch timestamps are taken only when PISTA diagnostics are active; otherwise
                // the 0L values are never used.
                var loopStopwatch = diagnostics == null ? 0L : Stopwatch.GetTimestamp();
                var recorderTicks = 0L;

                var frame = _activeProvider.ReadFrame();
                if (diagnostics != null)
                {
                    var readEnd = Stopwatch.GetTimestamp();
                    diagnostics.RecordTicks(PistaLossPhase.LoopReadFrame, readEnd - loopStopwatch);
                    // Called before the null-frame check so a pending mode discontinuity is
                    // forwarded even when no frame arrived. The forwarding time is counted as
                    // recorder work.
                    ForwardPistaSignals(_activeProvider, frame, _sessionRecorder);
                    recorderTicks += Stopwatch.GetTimestamp() - readEnd;
                }
                else
                {
                    ForwardPistaSignals(_activeProvider, frame, _sessionRecorder);
                }

                if (frame == null)
                {
                    // Marks the first null frame of a run. Eight seconds of consecutive nulls
                    // disconnect the simulator, and any non-null frame resets the timer.
                    var firstNullAt = _firstNullFrameAt ??= DateTime.UtcNow;

                    if ((DateTime.UtcNow - firstNullAt).TotalSeconds >= 8)
                    {
                        _logger.LogWarning($"Lost connection to {_activeSimulatorId}. Disconnecting...");
                        await DisconnectActiveSimulatorAsync();
                    }
                }
                else
                {
                    _firstNullFrameAt = null;

                    if (_activeSimulatorId == SimulatorId.AssettoCorsa)
                    {
                        // Merged before ProcessFrame so the recorded frame already carries the AC
                        // extended capture data.
                        _acExtendedCapture.MergeInto(frame);
                        _sessionRecorder.SetCaptureMetadata(_acExtendedCapture.Snapshot());
                        _competitive?.OnFrame(frame);
                    }

                    var recorderStopwatch = diagnostics == null ? 0L : Stopwatch.GetTimestamp();
                    _sessionRecorder.ProcessFrame(frame);
                    if (diagnostics != null)
                    {
                        recorderTicks += Stopwatch.GetTimestamp() - recorderStopwatch;
                    }

                    // Frames are recorded whatever their pause state, but only frames with
                    // IsPaused false count toward the periodic log and are broadcast.
                    if (frame.IsPaused == false)
                    {
                        _frameCount++;
                        // One summary line every 60 unpaused frames. At the 16 ms pace that is at
                        // most about one line per second.
                        if (_frameCount >= 60)
                        {
                            _frameCount = 0;
                            _logger.LogInformation(
                                $"[Telemetry] {frame.CarModel} | {frame.SpeedKmh:F0} km/h | " +
                                $"Thr: {frame.Throttle:F2} Brk: {frame.Brake:F2} | " +
                                $"Pos: {frame.Position}/{frame.NumberOfCars} | " +
                                $"Rivals: {frame.Rivals.Count}");
                        }

                        // Broadcast the frame over the local WebSocket to the WPF Overlay
                        var wsStopwatch = diagnostics == null ? 0L : Stopwatch.GetTimestamp();
                        await _wsServer.BroadcastAsync(frame);
                        diagnostics?.RecordSince(PistaLossPhase.LoopWsAwait, wsStopwatch);
                    }
                }

                // Monitor if simulator closes. Never for PISTA: its provider's own
                // connection state is the lifecycle signal.
                if (_activeProvider is not PistaControlledCaptureProvider
                    && (DateTime.UtcNow - _lastDetectorScan).TotalSeconds >= 2)
                {
                    _lastDetectorScan = DateTime.UtcNow;
                    if (_detector.DetectRunningSimulator() != _activeSimulatorId)
                    {
                        _logger.LogWarning($"Process for {_activeSimulatorId} is no longer running. Disconnecting...");
                        await DisconnectActiveSimulatorAsync();
                    }
                }

                var workMs = (DateTime.UtcNow - loopStartedMs).TotalMilliseconds;
                // Example: with a 16 ms interval and 5.7 ms of work, (int) truncates the work to 5
                // ms and the wait is 11 ms. When work reaches 15 ms or more, the wait is floored
                // at 1 ms so the loop still yields.
                var delayMs = Math.Max(1, intervalMs - (int)workMs);

                var delayStopwatch = 0L;
                if (diagnostics != null)
                {
                    delayStopwatch = Stopwatch.GetTimestamp();
                    diagnostics.RecordTicks(PistaLossPhase.LoopRecorderSignals, recorderTicks);
                    diagnostics.RecordLoopWork(loopStopwatch, delayStopwatch);
                }

                if (_activeProvider is PistaControlledCaptureProvider)
                {
                    // High-resolution wait (fallback Task.Delay) instead of
                    // relying on Task.Delay granularity. The waiter is stored through
                    // setWaiter so its owner disposes it.
                    var waiter = getWaiter();
                    // Created once, on the first PISTA wait, and reused on every later pass.
                    if (waiter is null)
                    {
                        // Yield once before creating the native high-resolution timer.
                        await Task.Yield();
                        waiter = new PistaPrecisionWaiter(stoppingToken, null, OnPistaWaitStrategy);
                        setWaiter(waiter);
                    }

                    // When TryWait returns false, this one wait falls back to Task.Delay; the
                    // waiter is kept for the next pass.
                    if (waiter.TryWait(delayMs))
                    {
                        diagnostics?.RecordWaitCompleted(true);
                    }
                    else
                    {
                        await Task.Delay(delayMs, stoppingToken);
                        diagnostics?.RecordWaitCompleted(false);
                    }
                }
                else
                {
                    await Task.Delay(delayMs, stoppingToken);
                }

                diagnostics?.RecordDelay(delayMs, Stopwatch.GetTimestamp() - delayStopwatch);
            }
            catch (Exception) when (stoppingToken.IsCancellationRequested)
            {
                // Shutdown in flight: expected while a reader is unwinding; do not log or spin.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Telemetry Orchestrator execution loop");
                // Backs off for one second after an unexpected error. If the stop token fires
                // during this pause, the cancellation leaves the loop, and ExecuteAsync's finally
                // block still runs.
                await Task.Delay(1000, stoppingToken);
            }
        }
    }

    /// <summary>Records and logs how the poll waits are being delivered.</summary>
    private void OnPistaWaitStrategy(PistaWaitStrategy strategy, int error)
    {
        _pistaDiagnostics?.RecordWaitStrategy(strategy.ToString(), error);
        // The error code is only logged when the fallback strategy is reported.
        if (strategy == PistaWaitStrategy.NativeWaitableTimer)
        {
            _logger.LogInformation("PISTA poll wait: native high-resolution waitable timer.");
        }
        else
        {
            _logger.LogWarning(
                $"PISTA poll wait: high-resolution timer unavailable (native error {error}); using Task.Delay.");
        }
    }

    /// <summary>Forwards PISTA's manual boundary and capture snapshots (both
    /// produced by the capture thread) into the recorder at the same per-frame
    /// point as the snapshot-frame read. The interfaces keep the recorder
    /// platform-neutral: non-PISTA runs are one type check and no-op. Static so
    /// the hook is unit-testable without the background loop.</summary>
    internal static void ForwardPistaSignals(
        ISimulatorProvider provider,
        TelemetryFrame? frame,
        SessionRecorder recorder)
    {
        if (provider is not Telemetry.Providers.Pista.IPistaSessionProvider pista)
        {
            return;
        }

        // Taken on every pass, before the null-frame return, so a discontinuity is never held back
        // by missing frames.
        var discontinuity = pista.TakeModeDiscontinuity();
        if (discontinuity != null)
        {
            recorder.ApplyPistaModeDiscontinuity(discontinuity);
        }

        if (frame == null)
        {
            return;
        }

        // The boundary and the capture update are taken only when a frame exists. Otherwise they
        // stay pending until a later pass that has one.
        var boundary = pista.TakeManualBoundary();
        if (boundary != null)
        {
            recorder.ApplyPistaManualSession(boundary, pista.Capture);
        }

        var update = pista.TakeCaptureUpdate();
        // The update is taken even when there is no current Selection, in which case it is not
        // applied.
        if (update != null && pista.Selection is { } current)
        {
            recorder.UpdatePistaCapture(current.SelectionId, update);
        }
    }

    private async Task DisconnectActiveSimulatorAsync()
    {
        // Serialize disconnect: the polling loop and the detector-driven path can reach here
        // concurrently. Only the first caller runs the teardown (finalize + provider disconnect).
        if (Interlocked.Exchange(ref _disconnecting, 1) == 1)
        {
            return;
        }

        try
        {
            // Captured before _activeSimulatorId is reset below, so the AC rotation decision uses
            // the simulator that was just active.
            var disconnectedSimulator = _activeSimulatorId;

            // Persist the tanda BEFORE releasing the provider. A failed save is logged and
            // the tanda is kept in memory so a later disconnect (or StopAsync) can retry.
            try
            {
                // No cancellation token is passed here, so finalizing at disconnect is not cut
                // short by a host stop.
                await _sessionRecorder.FinalizeSessionAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Local session persistence not confirmed at disconnect; kept in memory for a retry.");
            }

            if (_activeProvider != null)
            {
                try { _activeProvider.Disconnect(); }
                catch (Exception ex) { _logger.LogWarning("Error during disconnect: " + ex.Message); }
                _logger.LogInformation($"Disconnected from {_activeSimulatorId}.");
                _activeProvider = null;
                _activeSimulatorId = SimulatorId.Unknown;
            }

            if (disconnectedSimulator == SimulatorId.AssettoCorsa)
            {
                var status = await _acExtendedCapture.RotateForNextSessionAsync();
                _logger.LogInformation(
                    "AC personal capture rotated for the next session as {CaptureStatus}",
                    status);
            }

            _firstNullFrameAt = null;
        }
        finally
        {
            // Released in finally so a throwing teardown does not block every later disconnect.
            Interlocked.Exchange(ref _disconnecting, 0);
        }
    }
}
