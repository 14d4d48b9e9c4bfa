/*
 * Drives one PISTA provider for polling: it creates a provider on demand, reconnects it while it
 * reports a recoverable state, and drops it when the source changes. Each PollAsync call either
 * attempts creation, gated by _nextCreation, or attempts a throttled reconnect. It then reads one
 * frame and copies the provider's state into LastState. Attempts are counted, and all timing goes
 * through the injected TimeProvider, so back-off can be driven by a fake clock.
 */
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed class PistaPreviewSession : IDisposable
{
    private const string SingleProcessRequiredFailure = "SingleReadablePistaProcessRequired";
    /// <summary>
    /// The factory returns either a provider or a failure code, and the failure string chooses the
    /// back-off delay.
    /// </summary>
    private readonly Func<CancellationToken, Task<(PistaProvider? Provider, string Failure)>> _create;
    private readonly TimeProvider _time;
    private PistaProvider? _provider;
    private DateTimeOffset _nextCreation;
    private DateTimeOffset _nextReconnect;
    private bool _disposed;

    internal PistaPreviewSession(PistaSessionControl control)
        : this(token => PistaProvider.CreatePreviewAsync(control, token)) { }

    internal PistaPreviewSession(Func<CancellationToken, Task<(PistaProvider? Provider, string Failure)>> create,
        TimeProvider? time = null)
    {
        _create = create;
        _time = time ?? TimeProvider.System;
    }

    internal string? LastState { get; private set; } = "WaitingForProcess";
    internal string? Failure { get; private set; }
    internal Guid ControlContextId => _provider?.ControlContextId ?? Guid.Empty;
    internal string? CaptureProfile => _provider?.Capture.CaptureProfile;
    internal PistaProvider? ActiveProvider => _provider;
    internal int CreationAttempts { get; private set; }
    internal int ReconnectAttempts { get; private set; }
    internal async ValueTask<TelemetryFrame?> PollAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        var now = _time.GetUtcNow();
        if (_provider is null)
        {
            // No creation is attempted before the back-off deadline; the first call runs at once
            // because _nextCreation starts at its default value.
            if (now < _nextCreation) return null;
            CreationAttempts++;
            var created = await _create(cancellationToken).ConfigureAwait(false);
            // If the session was disposed or the token canceled during the await, the new provider
            // is disposed instead of stored, so it is not leaked.
            if (_disposed || cancellationToken.IsCancellationRequested)
            {
                created.Provider?.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
                return null;
            }
            Failure = created.Failure;
            _provider = created.Provider;
            // The time is read again after the await. A single-process failure retries after 2
            // seconds and any other failure after 30; for example, another failure at t=0 blocks
            // creation until t=30. The deadline is also set on success but only matters once
            // _provider is null.
            _nextCreation = _time.GetUtcNow().AddSeconds(created.Failure == SingleProcessRequiredFailure ? 2 : 30);
            if (_provider is null)
            {
                LastState = created.Failure == SingleProcessRequiredFailure
                    ? "WaitingForProcess" : "VerificationFailed";
                return null;
            }
            _provider.TryConnect();
            _nextReconnect = _time.GetUtcNow().AddSeconds(1);
        }
        else if (_provider.LastState is "SourceStale" or "ReadFailed" or "MappingUnavailable" or "Disconnected"
            && now >= _nextReconnect)
        {
            // Providers in the listed states retry TryConnect at most once per second, timed from
            // the now captured on entry.
            ReconnectAttempts++;
            _provider.TryConnect();
            _nextReconnect = now.AddSeconds(1);
        }
        var frame = _provider.ReadFrame();
        LastState = _provider.LastState;
        // A changed source discards the provider and allows a new creation after 2 seconds,
        // replacing any earlier deadline.
        if (LastState == "SourceChanged")
        {
            _provider.Dispose();
            _provider = null;
            _nextCreation = _time.GetUtcNow().AddSeconds(2);
            return null;
        }
        return frame;
    }

    /// <summary>
    /// Setting _disposed before disposing lets an in-flight PollAsync see it after its await and
    /// dispose whatever it created.
    /// </summary>
    public void Dispose() { _disposed = true; _provider?.Dispose(); _provider = null; }
}
