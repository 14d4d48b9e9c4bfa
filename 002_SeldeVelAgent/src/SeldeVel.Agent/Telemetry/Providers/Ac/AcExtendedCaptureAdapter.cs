/*
 * Chooses between reduced shared-memory capture and an extended CSP listener for AC, and reports
 * which signals and gaps were seen. StartAsync checks the stored preference and the qualified
 * configuration before it starts a personal receiver. MergeInto and Snapshot first drain queued
 * receiver observations, which update the present, missing, epoch and gap sets under _gate.
 * AttachCompetitionAsync swaps the personal receiver for a competition session and resets capture
 * state. DetachCompetitionAsync and RotateForNextSessionAsync tear the receiver down and return to
 * personal listening through StartAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SeldeVel.Agent.Telemetry.Competition;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Ac;

public sealed class AcExtendedCaptureAdapter : IAsyncDisposable, ICompetitionCaptureSource
{
    /// <summary>
    /// Snapshot reports ReducedSchema until a "hello" observation confirms the handshake, and
    /// ExtendedSchema after that.
    /// </summary>
    public const string ReducedSchema = "ac-shm-v1";
    public const string ExtendedSchema = "ac-shm+csp-observation-v1";
    public const string QualifiedConfigurationFileName = "ac-personal-capture-profile.json";

    /// <summary>
    /// These signals start in the missing set and leave it only when a matching observation is
    /// drained. "hello" maps to csp.handshake, and any other message type maps to "csp." plus its
    /// type.
    /// </summary>
    private static readonly string[] ExpectedExtendedSignals =
    [
        "csp.handshake",
        "csp.effective_controls",
        "csp.lap_completed_raw",
        "csp.session_boundary_raw",
        "csp.setup_snapshot"
    ];
    private readonly ILogger<AcExtendedCaptureAdapter> _logger;
    private readonly Func<string> _preferenceReader;
    private readonly Func<AcPersonalCaptureConfiguration?> _configurationReader;
    private readonly Func<string> _descriptorPathFactory;
    private readonly Func<CspCompetitionReceiver> _receiverFactory;
    private readonly object _gate = new();
    /// <summary>
    /// Shared memory is always listed as present, and each reset restores this single baseline
    /// entry.
    /// </summary>
    private readonly HashSet<string> _present = new(StringComparer.Ordinal) { "ac.shared_memory" };
    /// <summary>
    /// Besides the expected signals, NoteControlCoverage adds per-field names such as
    /// csp.effective_controls.lapCount.
    /// </summary>
    private readonly HashSet<string> _missing = new(ExpectedExtendedSignals, StringComparer.Ordinal);
    private readonly HashSet<string> _sourceEpochs = new(StringComparer.Ordinal);
    /// <summary>
    /// Gap codes build up from preference checks, receiver diagnostics and parse failures. Because
    /// this is a set, repeats collapse, and entries are cleared only by a reset.
    /// </summary>
    private readonly HashSet<string> _gaps = new(StringComparer.Ordinal);
    private CspCompetitionReceiver? _receiver;
    private bool _competitionAttached;
    /// <summary>
    /// Raised once for each drained observation before it is parsed. A subscriber that throws is
    /// logged and does not stop the drain.
    /// </summary>
    public event Action<CspCompetitionObservation>? CompetitionObservation;
    public bool CompetitionAttached
    {
        get { lock (_gate) return _competitionAttached; }
    }
    private JsonElement? _lastEffectiveControls;
    private bool _handshakeConfirmed;
    /// <summary>
    /// Held as an int so Interlocked.Exchange can flip it from 0 to 1 exactly once.
    /// </summary>
    private int _disposed;

    public AcPersonalCaptureStartStatus StartStatus { get; private set; } =
        AcPersonalCaptureStartStatus.ReducedConfigurationUnavailable;

    public bool HandshakeConfirmed
    {
        get { lock (_gate) return _handshakeConfirmed; }
    }

    public AcExtendedCaptureAdapter(
        ILogger<AcExtendedCaptureAdapter> logger,
        Func<string>? preferenceReader = null,
        Func<AcPersonalCaptureConfiguration?>? configurationReader = null,
        Func<string>? descriptorPathFactory = null,
        Func<CspCompetitionReceiver>? receiverFactory = null)
    {
        _logger = logger;
        _preferenceReader = preferenceReader ?? LocalAppSettings.ReadAcCaptureMode;
        _configurationReader = configurationReader ?? LoadQualifiedConfiguration;
        _descriptorPathFactory = descriptorPathFactory ?? DefaultDescriptorPath;
        _receiverFactory = receiverFactory ?? (() => new CspCompetitionReceiver());
    }

    public async Task<AcPersonalCaptureStartStatus> StartAsync(
        CancellationToken cancellationToken = default)
    {
        // An existing receiver makes the call idempotent, so the status from the earlier
        // successful start is returned unchanged.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (_receiver is not null) return StartStatus;

        // The preference is checked before the configuration, so " Reduced " (trimmed,
        // case-insensitive) skips the configuration read entirely.
        if (string.Equals(_preferenceReader().Trim(), "reduced", StringComparison.OrdinalIgnoreCase))
        {
            StartStatus = AcPersonalCaptureStartStatus.ReducedByPreference;
            lock (_gate) _gaps.Add("csp_not_requested");
            return StartStatus;
        }

        var configuration = _configurationReader();
        // All three conditions must hold to use extended capture: a configuration exists, its
        // status is exactly "QUALIFIED", and its CSP version meets the minimum.
        if (configuration is null ||
            !string.Equals(configuration.Status, "QUALIFIED", StringComparison.Ordinal) ||
            !CspVersionPolicy.MeetsMinimum(configuration.CspVersion))
        {
            StartStatus = AcPersonalCaptureStartStatus.ReducedConfigurationUnavailable;
            lock (_gate) _gaps.Add("qualified_csp_limits_unavailable");
            return StartStatus;
        }

        var receiver = _receiverFactory();
        try
        {
            await receiver.StartPersonalAsync(new CspPersonalSessionOptions(
                Guid.NewGuid(),
                _descriptorPathFactory(),
                configuration.BootstrapLimits,
                configuration.ProfileLimits), cancellationToken).ConfigureAwait(false);
            // The receiver is stored only after it starts. After a failure _receiver stays null,
            // so a later StartAsync tries again.
            _receiver = receiver;
            StartStatus = AcPersonalCaptureStartStatus.ExtendedListening;
            return StartStatus;
        }
        catch (Exception error)
        {
            await receiver.DisposeAsync().ConfigureAwait(false);
            lock (_gate) _gaps.Add("extended_listener_start_failed");
            StartStatus = AcPersonalCaptureStartStatus.ReducedConfigurationUnavailable;
            _logger.LogWarning(
                error,
                "AC personal CSP listener could not start; using shared-memory capture");
            return StartStatus;
        }
    }

    public void MergeInto(TelemetryFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        DrainObservations();
        JsonElement? controls;
        // The stored controls are cloned under the lock so the code below can read its own copy
        // without holding _gate.
        lock (_gate) controls = _lastEffectiveControls?.Clone();
        // With no controls yet, or with controls that are not a JSON object, the frame is left
        // exactly as it was.
        if (controls is not { ValueKind: JsonValueKind.Object } observed) return;

        // Only an explicit false from the effective controls invalidates the lap;
        // true never overrides validity decided elsewhere.
        if (TryBool(observed, "isLapValid", out var competitionValid) && !competitionValid)
        {
            frame.IsValidLap = false;
        }
        // Each channel is written only when the field is a finite number. The Published mask gains
        // that channel's bit so later consumers know the value was supplied.
        if (TrySingle(observed, "brakeBiasRaw", out var brakeBias))
        {
            frame.BrakeBias = brakeBias;
            frame.Published |= LapChannelMask.Brake;
        }
        if (TrySingle(observed, "tractionControlModeRaw", out var tractionControl))
        {
            frame.Tc = tractionControl;
            frame.Published |= LapChannelMask.Tc;
        }
        if (TrySingle(observed, "absModeRaw", out var abs))
        {
            frame.Abs = abs;
            frame.Published |= LapChannelMask.Abs;
        }
    }

    public SessionCaptureDto Snapshot()
    {
        // Draining first makes the snapshot include observations still queued in the receiver.
        DrainObservations();
        lock (_gate)
        {
            foreach (var diagnostic in _receiver?.Diagnostics ?? Array.Empty<CspCompetitionGap>())
            {
                _gaps.Add(diagnostic.Code);
            }
            // Any nonzero dropped count adds a single overflow gap, whatever the number dropped.
            if ((_receiver?.DroppedMessageCount ?? 0) > 0)
            {
                _gaps.Add("receiver_queue_overflow");
            }

            // Every list is sorted ordinally, so the same set contents always produce the same
            // output order.
            return new SessionCaptureDto
            {
                CaptureProfile = _handshakeConfirmed ? "extended" : "reduced",
                Schema = _handshakeConfirmed ? ExtendedSchema : ReducedSchema,
                HandshakeConfirmed = _handshakeConfirmed,
                PresentSignals = _present.Order(StringComparer.Ordinal).ToList(),
                MissingSignals = _missing.Order(StringComparer.Ordinal).ToList(),
                SourceEpochIds = _sourceEpochs.Order(StringComparer.Ordinal).ToList(),
                Gaps = _gaps.Order(StringComparer.Ordinal).ToList()
            };
        }
    }

    /// <summary>
    /// The configuration check matches StartAsync but throws instead of falling back, because a
    /// competitive attempt cannot run on reduced capture.
    /// </summary>
    public async Task<CspCompetitionDescriptorV1> AttachCompetitionAsync(
        Guid attemptId,
        Guid profileId,
        BootstrapProtocolLimitsV1 profileLimits,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var configuration = _configurationReader();
        if (configuration is null || !string.Equals(configuration.Status, "QUALIFIED", StringComparison.Ordinal) ||
            !CspVersionPolicy.MeetsMinimum(configuration.CspVersion))
        {
            throw new InvalidOperationException("A qualified CSP configuration is required for a competitive attempt.");
        }
        lock (_gate)
        {
            if (_competitionAttached)
                throw new InvalidOperationException("Another competitive attempt already owns the CSP endpoint.");
        }

        // The current receiver is taken off the field and disposed before the competition receiver
        // is created and started.
        var old = _receiver;
        _receiver = null;
        if (old is not null) await old.DisposeAsync().ConfigureAwait(false);
        var receiver = _receiverFactory();
        try
        {
            var descriptor = await receiver.StartAsync(new CspCompetitionSessionOptions(
                attemptId,
                profileId,
                _descriptorPathFactory(),
                configuration.BootstrapLimits,
                profileLimits), cancellationToken).ConfigureAwait(false);
            _receiver = receiver;
            lock (_gate)
            {
                _competitionAttached = true;
                // Capture state is reset only after the session starts, so signals and gaps seen
                // before the attempt are not reported with it.
                ResetCaptureState();
            }
            StartStatus = AcPersonalCaptureStartStatus.ExtendedListening;
            return descriptor;
        }
        catch
        {
            await receiver.DisposeAsync().ConfigureAwait(false);
            // Personal listening is restored with CancellationToken.None, so a caller's cancelled
            // token cannot prevent the fallback. The original exception is then rethrown.
            await StartAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns quietly when the adapter is disposed or no attempt is attached. The flag is cleared
    /// first, then the receiver is disposed, state is reset and personal capture restarts.
    /// </summary>
    public async Task DetachCompetitionAsync()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        lock (_gate)
        {
            if (!_competitionAttached) return;
            _competitionAttached = false;
        }
        var receiver = _receiver;
        _receiver = null;
        if (receiver is not null) await receiver.DisposeAsync().ConfigureAwait(false);
        lock (_gate) ResetCaptureState();
        await StartAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Must run while holding _gate. It puts every set and flag back to its constructed contents.
    /// </summary>
    private void ResetCaptureState()
    {
        _handshakeConfirmed = false;
        _lastEffectiveControls = null;
        _present.Clear();
        _present.Add("ac.shared_memory");
        _missing.Clear();
        foreach (var signal in ExpectedExtendedSignals) _missing.Add(signal);
        _sourceEpochs.Clear();
        _gaps.Clear();
    }

    public async Task<AcPersonalCaptureStartStatus> RotateForNextSessionAsync(
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // While a competition is attached, rotation does nothing and returns the current status.
        lock (_gate) if (_competitionAttached) return StartStatus;
        var previous = _receiver;
        _receiver = null;
        if (previous is not null) await previous.DisposeAsync().ConfigureAwait(false);
        // This block repeats ResetCaptureState inline, already inside the lock.
        lock (_gate)
        {
            _handshakeConfirmed = false;
            _lastEffectiveControls = null;
            _present.Clear();
            _present.Add("ac.shared_memory");
            _missing.Clear();
            foreach (var signal in ExpectedExtendedSignals) _missing.Add(signal);
            _sourceEpochs.Clear();
            _gaps.Clear();
        }
        return await StartAsync(cancellationToken).ConfigureAwait(false);
    }

    private void DrainObservations()
    {
        // The receiver is read once into a local, so a swap of _receiver during the loop does not
        // change which queue is drained.
        var receiver = _receiver;
        if (receiver is null) return;
        while (receiver.TryRead(out var observation))
        {
            // A null observation ends the drain just as a false TryRead does.
            if (observation is null) break;
            try { CompetitionObservation?.Invoke(observation); }
            catch (Exception error) { _logger.LogWarning(error, "A competition observation subscriber failed"); }
            try
            {
                using var envelope = JsonDocument.Parse(observation.Utf8Envelope);
                var root = envelope.RootElement;
                var payload = root.GetProperty("payload");
                lock (_gate)
                {
                    // Each observation's epoch is recorded, and repeated epochs collapse in the
                    // set.
                    _sourceEpochs.Add(observation.AppEpochId);
                    // For example, a "lap_completed_raw" message adds csp.lap_completed_raw to
                    // present and removes it from missing. Unexpected types are only added to
                    // present.
                    if (observation.MessageType == "hello")
                    {
                        _handshakeConfirmed = true;
                        _present.Add("csp.handshake");
                        _missing.Remove("csp.handshake");
                    }
                    else
                    {
                        var signal = "csp." + observation.MessageType;
                        _present.Add(signal);
                        _missing.Remove(signal);
                    }

                    // Only an "observed" object is kept, and each new effective_controls message
                    // replaces the previous one.
                    if (observation.MessageType == "effective_controls" &&
                        payload.TryGetProperty("observed", out var observed) &&
                        observed.ValueKind == JsonValueKind.Object)
                    {
                        _lastEffectiveControls = observed.Clone();
                        NoteControlCoverage(observed);
                    }
                    else if (observation.MessageType == "coverage_gap" &&
                             payload.TryGetProperty("code", out var code) &&
                             code.ValueKind == JsonValueKind.String)
                    {
                        var value = code.GetString();
                        if (!string.IsNullOrEmpty(value)) _gaps.Add(value);
                    }
                }
            }
            catch (JsonException error)
            {
                // A parse failure still follows the subscriber notification above, so subscribers
                // may have seen an observation that the adapter could not interpret.
                lock (_gate) _gaps.Add("adapter_payload_parse_failed");
                _logger.LogWarning(error, "Validated CSP observation could not be interpreted by the AC adapter");
            }
        }
    }

    /// <summary>
    /// A field counts as present only when it exists and is not JSON null. Later absence adds it
    /// back to missing but does not remove it from present, so it can appear in both sets.
    /// </summary>
    private void NoteControlCoverage(JsonElement observed)
    {
        foreach (var name in new[]
        {
            "physicsAvailable", "isLastLapValid", "isLapValid", "brakeBiasRaw",
            "tractionControlModeRaw", "absModeRaw", "lapCount", "lapTimeMs",
            "previousLapTimeMs", "resetCounter"
        })
        {
            var signal = "csp.effective_controls." + name;
            if (observed.TryGetProperty(name, out var value) &&
                value.ValueKind != JsonValueKind.Null)
            {
                _present.Add(signal);
                _missing.Remove(signal);
            }
            else
            {
                // Missing/null must stay missing. Never synthesise a neutral value.
                _missing.Add(signal);
            }
        }
    }

    /// <summary>
    /// True only for a JSON true or false. The last clause stores the boolean and always evaluates
    /// true.
    /// </summary>
    private static bool TryBool(JsonElement root, string name, out bool value)
    {
        value = false;
        return root.TryGetProperty(name, out var element) &&
               element.ValueKind is JsonValueKind.True or JsonValueKind.False &&
               (value = element.GetBoolean()) == value;
    }

    /// <summary>
    /// Strings such as "1.5" are rejected because only JSON numbers pass, and the IsFinite check
    /// rejects any infinite result.
    /// </summary>
    private static bool TrySingle(JsonElement root, string name, out float value)
    {
        // The Lua exporter may send exactly `null`; that absence must not
        // coerce to a valid numeric zero.
        value = 0f;
        return root.TryGetProperty(name, out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetSingle(out value) &&
               float.IsFinite(value);
    }

    /// <summary>
    /// A missing file, malformed JSON or an IO error yields null, which the callers treat as an
    /// unavailable configuration.
    /// </summary>
    private static AcPersonalCaptureConfiguration? LoadQualifiedConfiguration()
    {
        try
        {
            var path = Path.Combine(LocalAppSettings.DirectoryPath, QualifiedConfigurationFileName);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<AcPersonalCaptureConfiguration>(
                File.ReadAllBytes(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Builds the CSP Lua app's endpoint.json path under the user's Documents folder.
    /// </summary>
    private static string DefaultDescriptorPath()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(
            documents,
            "Assetto Corsa", "cfg", "extension", "state", "lua", "app", "SeldeVelCapture", "endpoint.json");
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first call dispose the receiver, and later calls return at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_receiver is not null) await _receiver.DisposeAsync().ConfigureAwait(false);
        _receiver = null;
    }
}
