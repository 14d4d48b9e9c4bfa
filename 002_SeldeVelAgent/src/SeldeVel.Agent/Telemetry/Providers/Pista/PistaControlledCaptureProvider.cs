/*
 * Adapts a lazily created PISTA preview session to the synchronous session-provider interface by
 * blocking on each asynchronous poll. TryConnect creates the session if needed and buffers the
 * first polled frame, so the next ReadFrame returns it instead of losing it; later reads poll
 * again. The capture members forward to the session's active provider, and Capture throws while
 * there is none. After each poll the failure text is compared with the last one seen, so each
 * change is logged once. Disconnect disposes the session and clears the buffered frame and logging
 * state, so a later TryConnect starts fresh.
 */
using SeldeVel.Shared;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;
using Microsoft.Extensions.Logging;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed class PistaControlledCaptureProvider : IPistaSessionProvider
{
    private readonly Func<PistaPreviewSession> _createSession;
    private PistaPreviewSession? _session;
    private TelemetryFrame? _firstFrame;
    private ILogger? _logger;
    private string? _lastLoggedFailure;

    public PistaControlledCaptureProvider()
        : this(PistaLossDiagnostics.CreateIfEnabled())
    {
    }

    /// <summary>
    /// Each call of the factory builds a new session control and a session whose poll creates the
    /// controlled provider with that control; the same diagnostics instance goes to both.
    /// </summary>
    private PistaControlledCaptureProvider(PistaLossDiagnostics? diagnostics)
        : this(() =>
        {
            var control = new PistaSessionControl();
            return new(ct => PistaProvider.CreateControlledAsync(control, ct, diagnostics), null);
        }, diagnostics)
    {
    }

    internal PistaControlledCaptureProvider(Func<PistaPreviewSession> createSession,
        PistaLossDiagnostics? diagnostics = null)
    {
        _createSession = createSession;
        Diagnostics = diagnostics;
    }

    internal bool RequiresNativeMode { get; private init; }

    /// <summary>
    /// Uses the same per-session control pattern with desktop creation by default or an injected
    /// factory, and it requires native mode; only this path sets a logger, so other instances never
    /// log.
    /// </summary>
    internal static PistaControlledCaptureProvider CreateDesktop(ILogger? logger = null,
        Func<PistaSessionControl, CancellationToken, Task<(PistaProvider Provider, string Status)>>? create = null)
    {
        var diagnostics = PistaLossDiagnostics.CreateIfEnabled();
        var factory = create ?? ((c, ct) => PistaProvider.CreateDesktopAsync(c, ct, diagnostics));
        return new(() =>
        {
            var control = new PistaSessionControl();
            return new(ct => factory(control, ct), null);
        }, diagnostics)
        {
            RequiresNativeMode = true,
            _logger = logger
        };
    }

    internal PistaLossDiagnostics? Diagnostics { get; }

    public SimulatorId SimulatorId => SimulatorId.PISTAMotorsport;

    public SessionCaptureDto Capture =>
        _session?.ActiveProvider?.Capture ?? throw new InvalidOperationException(
            "A verified PISTA source is required.");

    public PistaManualSelection? Selection => _session?.ActiveProvider?.Selection;

    public PistaManualSelection? TakeManualBoundary() =>
        _session?.ActiveProvider?.TakeManualBoundary();

    public SessionCaptureDto? TakeCaptureUpdate() =>
        _session?.ActiveProvider?.TakeCaptureUpdate();

    public PistaModeDiscontinuity? TakeModeDiscontinuity() =>
        _session?.ActiveProvider?.TakeModeDiscontinuity();

    public bool TryConnect()
    {
        _session ??= _createSession();
        _firstFrame = _session.PollAsync().AsTask().GetAwaiter().GetResult();
        LogFailureOnChange();
        return _firstFrame is not null;
    }

    public TelemetryFrame? ReadFrame()
    {
        // A frame buffered by TryConnect is handed out once, before any new poll.
        if (_firstFrame is { } first) { _firstFrame = null; return first; }
        var frame = _session?.PollAsync().AsTask().GetAwaiter().GetResult();
        LogFailureOnChange();
        return frame;
    }

    private void LogFailureOnChange()
    {
        var failure = _session?.Failure;
        // Since the initial value is null, a first poll with no failure logs nothing; the verified
        // message appears only after some failure was recorded.
        if (failure == _lastLoggedFailure) return;
        _lastLoggedFailure = failure;
        // This reason is still recorded as the last failure but produces no warning.
        if (failure is not null and not "SingleReadablePistaProcessRequired")
            _logger?.LogWarning(
                "PISTA capture source rejected (no recording, fail closed): {Reason}", failure);
        else if (failure is null && _session?.ActiveProvider is not null)
            _logger?.LogInformation(
                "PISTA capture source verified; native driving-mode classification active.");
    }

    public void Disconnect()
    {
        _session?.Dispose();
        _session = null;
        _firstFrame = null;
        // Clearing this lets the same failure be logged again after a reconnect.
        _lastLoggedFailure = null;
    }

    public void Dispose() => Disconnect();
}
