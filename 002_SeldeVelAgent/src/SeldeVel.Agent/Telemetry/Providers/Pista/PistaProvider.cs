/*
 * Turns packets copied from the Pista game process into telemetry frames, and tracks which session
 * context, manual selection and native driving mode each frame belongs to. The static factories
 * bind to one running game process, verify its installation and, where needed, attach a native
 * mode reader before building the provider. Callers connect with TryConnect and then poll
 * ReadFrame. ReadFrame guards the source, brackets each packet copy with mode reads, drops
 * duplicates, records gaps and regressions, and renews the context Guid when the resolved identity
 * or a confirmed session program changes. Side results collect in fields, and each Take method
 * clears the value it hands out.
 */
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed class PistaProvider : IPistaSessionProvider
{
    private readonly IPistaPacketReader _reader;
    private readonly PistaMetadataCatalog _catalog;
    private readonly PistaFrameMapper _mapper;
    private readonly PistaSessionControl _control;
    /// <summary>
    /// Checked on connect and at most once a second while reading. False means the bound process or
    /// the verified installation files have changed, and the provider disconnects.
    /// </summary>
    private readonly Func<bool> _sourceCurrent;
    private readonly TimeProvider _time;
    /// <summary>
    /// When false (preview), the Take methods return null and no automatic selection is created, so
    /// frames serve diagnostics only.
    /// </summary>
    private readonly bool _recordingEnabled;
    private readonly IPistaNativeModeReader? _modeReader;
    private readonly PistaLossDiagnostics? _diag;
    private PistaResolvedIdentity? _identity;
    /// <summary>
    /// Last unique packet, used as the baseline for duplicate, gap and regression checks. Only
    /// Disconnect clears it, so it survives context resets.
    /// </summary>
    private PistaPacket? _previous;
    private DateTime _lastGuard;
    private DateTime _lastControl;
    private DateTime _lastHeartbeat;
    /// <summary>
    /// Set on connect and on each unique packet. Failed reads more than two seconds after it mark
    /// the source stale. Duplicates do not refresh it.
    /// </summary>
    private DateTime _lastFreshPacket;
    private bool _connected;
    /// <summary>
    /// Guid.Empty means no resolved context. A new Guid is made whenever the identity changes or a
    /// different session program is confirmed.
    /// </summary>
    private Guid _context;
    private PistaManualSelection? _selection;
    private PistaManualSelection? _pendingSelection;
    /// <summary>
    /// Created at most once per context in recording mode when the control channel offers no
    /// selection, so the SelectionId stays stable between polls.
    /// </summary>
    private PistaManualSelection? _autoSelection;
    /// <summary>
    /// 64 detailed sequence-gap entries are kept, followed by one overflow marker. After that,
    /// further gaps in the same selection are not listed.
    /// </summary>
    internal const int MaxSequenceGaps = 64;
    /// <summary>
    /// Mode-gap entries beyond this count evict the oldest mode gap, and a single overflow marker
    /// is added instead.
    /// </summary>
    internal const int MaxModeGaps = 16;
    internal const string SequenceGapOverflow = "additional-native-sequence-gaps";
    internal const string ModeGapPrefix = "native-mode-unverified:";
    internal const string ModeGapOverflow = "additional-native-mode-gaps";
    internal const string ObservedModeGapPrefix = "native-mode-observed:";
    private int _sequenceGaps;
    /// <summary>
    /// Set when gaps, selection or mapper state change the capture. TakeCaptureUpdate consumes it.
    /// </summary>
    private bool _captureChanged;
    /// <summary>
    /// Set by the first mode interruption and cleared by a packet whose native mode allows driving,
    /// so one run of unverified or non-driving reads yields one gap and one discontinuity.
    /// </summary>
    private bool _modeInterrupted;
    /// <summary>
    /// Belongs to the current context and selection. TakeModeDiscontinuity drops it if either has
    /// changed.
    /// </summary>
    private PistaModeDiscontinuity? _pendingDiscontinuity;
    /// <summary>
    /// The pending discontinuity carried across a confirmed program change, so it is still
    /// delivered after the context it belonged to is replaced.
    /// </summary>
    private PistaModeDiscontinuity? _retiredDiscontinuity;
    private Program? _program;
    /// <summary>
    /// A changed program seen once in an inactive garage. A second matching packet confirms it.
    /// </summary>
    private Program? _candidate;
    private readonly List<string> _gaps = [];
    /// <summary>
    /// Stays "Disconnected" until TryConnect and is overwritten on each ReadFrame path, including
    /// early returns.
    /// </summary>
    internal string LastState { get; private set; } = "Disconnected";
    internal PistaProvider(
        PistaMetadataCatalog catalog,
        IPistaPacketReader reader,
        PistaSessionControl control,
        Func<bool> sourceCurrent,
        TimeProvider? time = null,
        bool recordingEnabled = false,
        IPistaNativeModeReader? modeReader = null,
        PistaLossDiagnostics? diagnostics = null,
        bool requireNativeMode = false)
    {
        // A desktop provider must be able to classify driving mode, so it refuses construction
        // without a mode reader.
        if (requireNativeMode && modeReader is null) throw new ArgumentException("A native mode reader is required.", nameof(modeReader));
        _diag = diagnostics; _catalog = catalog; _reader = reader; _mapper = new PistaFrameMapper(catalog);
        _control = control; _sourceCurrent = sourceCurrent;
        _time = time ?? TimeProvider.System;
        _recordingEnabled = recordingEnabled; _modeReader = modeReader;
    }

    public SimulatorId SimulatorId => SimulatorId.PISTAMotorsport;
    internal Guid ControlContextId => _context;
    public PistaManualSelection? Selection => _selection;
    public SessionCaptureDto Capture
    {
        get
        {
            var capture = _mapper.Capture(_context, _selection);
            // Falls back to the resolved track's nominal length only when the mapper supplied
            // none.
            capture.LapSplineLengthMeters ??= _identity?.Track.NominalLengthMeters;
            // Copied so later edits to the gap list do not alter a capture already handed out.
            capture.Gaps = _gaps.ToList();
            if (_recordingEnabled)
            {
                capture.PresentSignals.Add("pista-controlled-capture:v1");
                if (_modeReader is null)
                    capture.MissingSignals.Add("driving-mode-classification");
                if (_mapper.LastDistanceFailure != PistaDistanceFailure.None)
                    capture.MissingSignals.Add("lap-spline-alignment");
            }
            // With a mode reader, trackwalk and replay are detected explicitly, so they move from
            // missing to present signals.
            if (_modeReader is not null)
            {
                capture.PresentSignals.Add("pista-internal-mode:mono-309cea0f:v1");
                capture.PresentSignals.Add("explicit-trackwalk");
                capture.PresentSignals.Add("explicit-replay");
                capture.PresentSignals.Add("native-player-active");
                capture.MissingSignals.Remove("explicit-trackwalk");
                capture.MissingSignals.Remove("explicit-replay");
            }
            return capture;
        }
    }
    public SessionCaptureDto? TakeCaptureUpdate()
    {
        bool changed = _captureChanged;
        _captureChanged = false;
        // Reading the flag always clears it, even when no capture is returned because recording is
        // off or no selection exists yet.
        return changed && _recordingEnabled && _selection is not null ? Capture : null;
    }
    public PistaManualSelection? TakeManualBoundary()
    {
        var boundary = _pendingSelection;
        _pendingSelection = null;
        // The pending boundary is consumed in preview mode too, but only recording mode exposes
        // it.
        return _recordingEnabled ? boundary : null;
    }
    public PistaModeDiscontinuity? TakeModeDiscontinuity()
    {
        // A retired discontinuity from a replaced context is returned first and without context
        // checks. The current one waits for a later call.
        var discontinuity = _retiredDiscontinuity;
        if (discontinuity is not null)
        {
            _retiredDiscontinuity = null;
            return _recordingEnabled ? discontinuity : null;
        }
        discontinuity = _pendingDiscontinuity;
        _pendingDiscontinuity = null;
        // A pending discontinuity is dropped unless it still matches the live context and
        // selection.
        return _recordingEnabled && discontinuity?.ContextId == _context && discontinuity.SelectionId == _selection?.SelectionId
            ? discontinuity : null;
    }
    internal static async Task<(PistaProvider? Provider, string? Reason)> CreatePreviewAsync(PistaSessionControl control, CancellationToken cancellationToken = default)
        => await CreateAsync(control, recordingEnabled: false, cancellationToken).ConfigureAwait(false);
    internal static async Task<(PistaProvider? Provider, string? Reason)> CreateControlledAsync(PistaSessionControl control, CancellationToken cancellationToken = default, PistaLossDiagnostics? diagnostics = null)
        => await CreateAsync(control, recordingEnabled: true, cancellationToken, diagnostics).ConfigureAwait(false);
    internal static async Task<(PistaProvider? Provider, string? Reason)> CreateDesktopAsync(PistaSessionControl control, CancellationToken cancellationToken = default, PistaLossDiagnostics? diagnostics = null)
        => await CreateAsync(control, recordingEnabled: true, cancellationToken, diagnostics, requireNativeMode: true).ConfigureAwait(false);
    internal static async Task<(IPistaNativeModeReader? Reader, string? Reason)> SelectModeReaderAsync(
        bool requireNativeMode, bool envEnabled,
        Func<Task<(IPistaNativeModeReader? Reader, string? Reason)>> create)
    {
        // Without a requirement or the environment switch, no reader is attempted, and the (null,
        // null) result is not treated as a failure.
        if (!requireNativeMode && !envEnabled) return (null, null);
        var created = await create().ConfigureAwait(false);
        // A failed creation always yields a reason, so the caller can tell a failure from an
        // opt-out.
        return created.Reader is null ? (null, created.Reason ?? "InternalModeUnavailable") : (created.Reader, null);
    }
    private static async Task<(PistaProvider? Provider, string? Reason)> CreateAsync(PistaSessionControl control, bool recordingEnabled, CancellationToken cancellationToken, PistaLossDiagnostics? diagnostics = null, bool requireNativeMode = false)
    {
        var process = PistaProcessBinding.FindSingle();
        if (process is null)
            return (null, "SingleReadablePistaProcessRequired");
        var check = await PistaInstallationVerifier.VerifyAnyAsync(
            process.GameRoot, PistaMetadataCatalog.LoadKnownProfiles(), cancellationToken).ConfigureAwait(false);
        if (check.Installation is null)
            return (null, $"{check.Failure}:{check.File}");
        var catalog = check.Installation.Catalog;
        if (!process.IsCurrent())
            return (null, "ProcessChanged");
        (IPistaNativeModeReader? modeReader, string? modeReason) = await SelectModeReaderAsync(
            requireNativeMode,
            PistaNativeModeReader.IsEnabled,
            async () => await PistaNativeModeReader.CreateAsync(
                process, check.Installation, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
        // A reader enabled only by the environment that fails to create also aborts creation, not
        // only a required one.
        if (modeReader is null && modeReason is not null)
            return (null, modeReason);
        diagnostics?.RegisterSource(
            catalog.ProfileId, catalog.GameVersion, catalog.SteamBuildId, process.Id, process.StartedUtc);
        return (new PistaProvider(catalog, new PistaMemoryReader(diagnostics), control,
            () => process.IsCurrent() && check.Installation.SourceFilesUnchanged(), null, recordingEnabled, modeReader, diagnostics, requireNativeMode), null);
    }
    public bool TryConnect()
    {
        // Connecting always starts from a fully reset state.
        Disconnect();
        _diag?.Inc(PistaLossCounter.ProviderConnects);
        if (!_sourceCurrent()) { LastState = "SourceChanged"; return false; }
        _connected = _reader.TryConnect();
        LastState = _connected ? "AwaitingPacket" : "MappingUnavailable";
        // Starts the two-second staleness window at connect time, so a source that never publishes
        // is dropped.
        _lastFreshPacket = _time.GetUtcNow().UtcDateTime;
        return _connected;
    }
    public TelemetryFrame? ReadFrame()
    {
        if (!_connected) return null;
        var now = _time.GetUtcNow().UtcDateTime;
        // Throttles the source guard to once a second, since it may be costly. Its duration is
        // recorded even when it throws.
        if (now - _lastGuard >= TimeSpan.FromSeconds(1))
        {
            _lastGuard = now;
            long guard = _diag is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            bool isCurrent;
            try { isCurrent = _sourceCurrent(); }
            finally { _diag?.RecordSince(PistaLossPhase.SourceGuard, guard); }
            if (!isCurrent)
            {
                Disconnect();
                LastState = "SourceChanged";
                return null;
            }
        }
        PistaNativeMode mode = default;
        // The mode is read before and after the packet copy. A frame is kept only when both reads
        // succeed and agree.
        if (_modeReader is not null && !_modeReader.TryRead(out mode))
            return EnterUnverifiedMode(PistaModeDiscontinuityReason.UnreadableBeforeCopy);
        // A non-driving mode is recorded as an interruption, but the packet is still read and
        // mapped below.
        if (_modeReader is not null && !mode.AllowsDriving)
            EnterObservedNonDrivingMode(mode);
        PistaPacket? packet;
        try
        {
            if (!_reader.TryRead(now, out packet) || packet is null)
            {
                // An empty read is tolerated for two seconds after the last fresh packet, then the
                // provider disconnects.
                if (now - _lastFreshPacket > TimeSpan.FromSeconds(2))
                {
                    Disconnect();
                    LastState = "SourceStale";
                }
                return null;
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
            Disconnect();
            LastState = "ReadFailed";
            return null;
        }
        if (_modeReader is not null)
        {
            if (!_modeReader.TryRead(out var after))
                return EnterUnverifiedMode(PistaModeDiscontinuityReason.UnreadableAfterCopy);
            // A mode that changed mid-copy means the packet cannot be attributed to either mode,
            // so it is discarded.
            if (mode != after)
                return EnterUnverifiedMode(PistaModeDiscontinuityReason.ChangedDuringCopy);
            packet = packet with { NativeMode = after };
        }
        // Matching sequence and publish time mean the same packet was copied again. It is counted
        // and skipped without touching _previous.
        if (_previous?.Sequence == packet.Sequence && _previous.PublishedUtc == packet.PublishedUtc) { _diag?.Inc(PistaLossCounter.ProviderDuplicate); return null; }
        _diag?.Inc(PistaLossCounter.ProviderUnique);
        _diag?.NoteNative(packet.Sequence, packet.PublishedUtc);
        var gapBase = _previous;
        if (gapBase is not null)
        {
            // Unsigned wraparound splits forward gaps from regressions. For example, previous 10
            // and packet 13 give 3, a gap of two missing packets. Packet 5 after 10 wraps to
            // 4294967291, above half the range, and counts as a regression.
            uint gap = unchecked((uint)(packet.Sequence - gapBase.Sequence));
            if (gap > 1 && gap <= uint.MaxValue / 2U) _diag?.Gap(gap);
            else if (gap > uint.MaxValue / 2U) _diag?.Inc(PistaLossCounter.ProviderSequenceRegressions);
        }
        // A verified driving packet ends the interruption run, so the next non-driving mode
        // records a new gap.
        if (_modeReader is not null && packet.NativeMode is { } observed && observed.AllowsDriving) _modeInterrupted = false;
        if (_previous is not null && _selection is not null)
        {
            uint gap = unchecked((uint)(packet.Sequence - _previous.Sequence));
            // The <= test admits one more entry when the count reaches 64, and that entry is the
            // overflow marker.
            if (gap is > 1 and <= uint.MaxValue / 2U && _sequenceGaps <= MaxSequenceGaps)
            {
                _gaps.Add(_sequenceGaps < MaxSequenceGaps
                    ? $"native-sequence:{_previous.Sequence}->{packet.Sequence}" : SequenceGapOverflow);
                _sequenceGaps++;
                _captureChanged = true;
            }
        }
        // A sequence regression, a publish time that does not advance, or a falling lap count
        // means the source restarted, so the context is discarded.
        if (_previous is not null && (unchecked((uint)(packet.Sequence - _previous.Sequence)) > uint.MaxValue / 2U
            || packet.PublishedUtc <= _previous.PublishedUtc || packet.CompletedLaps < _previous.CompletedLaps))
        {
            _diag?.Inc(PistaLossCounter.ProviderContextResets);
            ResetContext(now);
        }
        // Stored before the status and identity checks, so rejected packets still serve as the
        // next baseline.
        _previous = packet;
        _lastFreshPacket = now;
        if (packet.Status != PistaPacketStatus.Accepted)
        {
            ResetContext(now);
            LastState = "SourceUnavailable";
            return null;
        }
        if (!_catalog.TryResolve(packet, out var identity, out var failure))
        {
            ResetContext(now);
            LastState = failure.ToString();
            return null;
        }
        // The program check runs only when the identity is unchanged and a mode reader exists. A
        // new identity already forces a new context.
        var verdict = _identity == identity && _modeReader is not null ? ProgramVerdict(packet) : ProgramVerdictKind.None;
        if (verdict == ProgramVerdictKind.Hold)
        {
            LastState = "ConfirmingProgram";
            return null;
        }
        if (verdict == ProgramVerdictKind.Confirmed || _identity != identity)
        {
            bool confirmed = verdict == ProgramVerdictKind.Confirmed;
            // ResetContext clears the pending discontinuity and the interruption flag, so both are
            // saved first and restored into the new context when a program change is confirmed.
            var priorDiscontinuity = confirmed ? _pendingDiscontinuity : null;
            bool interrupted = confirmed && _modeInterrupted;
            if (confirmed) _diag?.Inc(PistaLossCounter.ProviderContextResets);
            ResetContext(now);
            _retiredDiscontinuity = priorDiscontinuity;
            _modeInterrupted = interrupted;
            _identity = identity; _context = Guid.NewGuid(); _program = EligibleProgram(packet);
            _diag?.Inc(PistaLossCounter.ProviderContextGenerations);
            _diag?.RegisterContext(packet.VehicleName, $"{packet.TrackName} / {packet.TrackConfiguration}");
        }
        try
        {
            // ResetContext sets both timestamps to MinValue, so a new context is published and its
            // selection is polled on the first packet.
            if (now - _lastHeartbeat >= TimeSpan.FromSeconds(1))
            {
                long ready = _diag is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
                try
                {
                    _control.PublishContext(new PistaControlContext(
                        _context, packet.VehicleName, $"{packet.TrackName} / {packet.TrackConfiguration}",
                        now, _recordingEnabled, _recordingEnabled, _modeReader is not null));
                }
                finally { _diag?.RecordSince(PistaLossPhase.PublishContext, ready); }
                _lastHeartbeat = now;
            }
            if (now - _lastControl >= TimeSpan.FromMilliseconds(200))
            {
                _lastControl = now;
                long read = _diag is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
                PistaManualSelection? selection;
                try { selection = _control.ReadSelection(_context); }
                finally { _diag?.RecordSince(PistaLossPhase.ReadSelection, read); }
                // In recording mode, an absent manual selection falls back to the context's
                // auto-selection. In preview mode it stays null.
                selection ??= !_recordingEnabled ? null : _autoSelection ??= new PistaManualSelection(
                    _context, Guid.NewGuid(), PistaManualPhase.Unspecified, now);
                // Selections are compared by SelectionId only. A new one starts a clean gap list
                // and mapper state and becomes the pending boundary.
                if (selection?.SelectionId != _selection?.SelectionId)
                {
                    _selection = selection; _pendingSelection = selection;
                    ClearGaps();
                    _captureChanged = true;
                    _mapper.Reset();
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LastState = "ManualControlUnavailable";
            return null;
        }
        var distanceFailure = _mapper.LastDistanceFailure;
        var frame = _mapper.Map(packet, _selection, _recordingEnabled);
        // Mapping still runs for a non-driving packet, but the mapper is reset afterwards so its
        // state does not carry into the next driving stretch.
        if (packet.NativeMode is { } current && !current.AllowsDriving)
            _mapper.Reset();
        if (distanceFailure != _mapper.LastDistanceFailure) _captureChanged = true;
        if (_mapper.TakeFuelCapacityChange()) _captureChanged = true;
        // Trackwalk and replay take precedence over other non-driving modes. Garage applies only
        // when no mode overrides it.
        LastState = packet.NativeMode is { Trackwalk: true } ? "Trackwalk"
            : packet.NativeMode is { Replay: true } ? "Replay"
            : packet.NativeMode is { } driving && !driving.AllowsDriving ? "NonDriving"
            : !packet.InGarage ? _recordingEnabled ? _selection is null ? "AwaitingManualSession" : "ControlledCapture" : "DiagnosticPreview" : "Garage";
        return frame;
    }
    private TelemetryFrame? EnterUnverifiedMode(PistaModeDiscontinuityReason reason)
    {
        _diag?.Inc(reason switch
        {
            PistaModeDiscontinuityReason.UnreadableBeforeCopy => PistaLossCounter.ModeUnverifiedBeforeCopy,
            PistaModeDiscontinuityReason.UnreadableAfterCopy => PistaLossCounter.ModeUnverifiedAfterCopy,
            _ => PistaLossCounter.ModeChangedDuringCopy
        });
        _candidate = null;
        // Unverified reads also drop any program candidate, because the packet that would confirm
        // it is not trusted.
        return EnterModeInterruption(reason, "NativeModeUnavailable", ModeGapPrefix);
    }
    private void EnterObservedNonDrivingMode(PistaNativeMode mode)
    {
        // Trackwalk and replay cancel a pending program confirmation. Other non-driving modes
        // leave it in place.
        if (mode.Trackwalk || mode.Replay) _candidate = null;
        _diag?.Inc(mode.Trackwalk ? PistaLossCounter.ModeTrackwalk
            : mode.Replay ? PistaLossCounter.ModeReplay : PistaLossCounter.ModeNonDriving);
        var reason = mode.Trackwalk ? PistaModeDiscontinuityReason.ExplicitTrackwalk
            : mode.Replay ? PistaModeDiscontinuityReason.ExplicitReplay : PistaModeDiscontinuityReason.AnyNonDriving;
        EnterModeInterruption(reason, mode.Trackwalk ? "Trackwalk"
            : mode.Replay ? "Replay" : "NonDriving", ObservedModeGapPrefix);
    }
    private TelemetryFrame? EnterModeInterruption(PistaModeDiscontinuityReason reason, string state, string gapPrefix)
    {
        _mapper.Reset();
        LastState = state;
        // The mapper is reset and the state updated on every interrupted read, but only the first
        // read of a run records anything.
        if (_modeInterrupted) return null;
        _modeInterrupted = true;
        if (_recordingEnabled && _context != Guid.Empty && _selection is { } selection)
        {
            var id = Guid.NewGuid();
            AddModeGap($"{gapPrefix}{reason}:{id:N}");
            // The capture snapshot is taken after AddModeGap, so it already contains this
            // discontinuity's gap entry.
            _pendingDiscontinuity = new PistaModeDiscontinuity(_context, selection.SelectionId, id, reason, Capture);
        }
        return null;
    }
    private void AddModeGap(string entry)
    {
        static bool IsModeGap(string gap) => gap.StartsWith(ModeGapPrefix, StringComparison.Ordinal)
            || gap.StartsWith(ObservedModeGapPrefix, StringComparison.Ordinal);
        // The oldest mode gap is found before the count check. Sequence gaps and the overflow
        // marker never match, so only mode entries are evicted.
        int oldest = _gaps.FindIndex(IsModeGap);
        if (_gaps.Count(IsModeGap) >= MaxModeGaps)
        {
            _gaps.RemoveAt(oldest);
            if (!_gaps.Contains(ModeGapOverflow)) _gaps.Add(ModeGapOverflow);
        }
        _gaps.Add(entry);
        _captureChanged = true;
    }
    /// <summary>
    /// Only native session type 1 has a program. Laps take priority, for example 10 total laps
    /// gives Program(true, 10), and a positive finite time limit is used only when there is no lap
    /// total.
    /// </summary>
    private static Program? ProgramOf(PistaPacket packet)
        => packet.NativeSessionType == 1
            ? packet.SessionTotalLaps > 0 ? new Program(true, packet.SessionTotalLaps)
                : double.IsFinite(packet.SessionTotalSeconds) && packet.SessionTotalSeconds > 0 ? new Program(false, packet.SessionTotalSeconds) : null
            : null;
    private static bool IsVerifiedDriving(PistaPacket packet)
        => packet.NativeMode is { } mode && mode.AllowsDriving;
    /// <summary>
    /// An inactive player in the garage, outside trackwalk and replay, is the only non-driving
    /// state in which a program change is considered.
    /// </summary>
    private static bool IsVerifiedInactiveGarage(PistaPacket packet)
        => packet.NativeMode is { PlayerActive: false, Trackwalk: false, Replay: false } && packet.InGarage;
    private static Program? EligibleProgram(PistaPacket packet)
        => IsVerifiedDriving(packet) || IsVerifiedInactiveGarage(packet) ? ProgramOf(packet) : null;
    private ProgramVerdictKind ProgramVerdict(PistaPacket packet)
    {
        if (!IsVerifiedDriving(packet) && !IsVerifiedInactiveGarage(packet))
        {
            _candidate = null;
            return ProgramVerdictKind.None;
        }
        // Leaving session type 1 forgets the accepted program, so the next type 1 program is
        // accepted without a hold.
        if (packet.NativeSessionType != 1) { _program = _candidate = null; return ProgramVerdictKind.None; }
        if (ProgramOf(packet) is not { } program) { _candidate = null; return ProgramVerdictKind.None; }
        if (_program is not { } accepted) { _program = program; _candidate = null; return ProgramVerdictKind.None; }
        // While driving, a differing program is ignored. Changes are confirmed only from the
        // inactive garage.
        if (IsVerifiedDriving(packet) || program == accepted) { _candidate = null; return ProgramVerdictKind.None; }
        // For example, with Program(true, 10) accepted, a garage packet showing 15 laps returns
        // Hold. The next packet showing 15 again returns Confirmed, and ReadFrame starts a new
        // context.
        if (_candidate == program) return ProgramVerdictKind.Confirmed;
        _candidate = program;
        return ProgramVerdictKind.Hold;
    }
    private void ClearGaps()
    {
        _gaps.Clear();
        _sequenceGaps = 0;
    }
    private void ResetContext(DateTime now)
    {
        // Only a reset that drops a live context publishes the empty context, so repeated resets
        // do not spam the control channel.
        var changed = _context != Guid.Empty;
        _mapper.Reset(); _identity = null; _context = Guid.Empty; _selection = _pendingSelection = _autoSelection = null;
        _pendingDiscontinuity = _retiredDiscontinuity = null; _modeInterrupted = false;
        _program = _candidate = null;
        ClearGaps();
        _captureChanged = false; _lastControl = _lastHeartbeat = DateTime.MinValue;
        // A failure to publish the empty context is swallowed, so it cannot abort the reset.
        try { if (changed) _control.PublishContext(new PistaControlContext(Guid.Empty, "", "", now, false, false, false)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
    public void Disconnect()
    {
        // _previous is cleared only here, so a reconnect does not compare sequences against a
        // stale packet.
        _reader.Dispose(); _connected = false; _previous = null; ResetContext(_time.GetUtcNow().UtcDateTime); LastState = "Disconnected";
    }
    public void Dispose()
    {
        Disconnect();
        // The mode reader lives for the provider's whole lifetime and, unlike the packet reader,
        // is not touched by Disconnect.
        _modeReader?.Dispose();
    }
    /// <summary>
    /// Value equality lets ProgramVerdict compare programs directly. Value holds either a lap count
    /// or a number of seconds, depending on ByLaps.
    /// </summary>
    private readonly record struct Program(bool ByLaps, double Value);
    private enum ProgramVerdictKind { None, Hold, Confirmed }
}
