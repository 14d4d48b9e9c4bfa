/*
 * Turns a stream of telemetry frames into recorded sessions ("tandas") of closed laps, and
 * persists each session's local writes in order before its upload summary is queued. ProcessFrame
 * runs under the single _gate lock and decides per frame whether to skip it, start a session,
 * close the open one on a change of simulator instance, track, car or session type, or feed the
 * lap accumulator; CloseLap turns the accumulated samples into a LapDto plus a frame write. Every
 * disk write is queued on the session's PersistenceBatch, whose one pump task runs the writes in
 * FIFO order on the thread pool. Once a closed batch is empty, the pump queues the summary inside
 * the drain's exclusive section and ends the capture. FinalizeSessionAsync closes the open
 * session, awaits every batch and only then drains. PISTA manual selections, pauses and crash
 * checkpoints have their own entry points that share the same lock and batches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SeldeVel.Agent.Telemetry.Competition;
using SeldeVel.Agent.Telemetry.Providers.Lmu;
using SeldeVel.Agent.Telemetry.Providers.Pista;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Coverage;
using SeldeVel.Shared.Telemetry.Storage;
using Microsoft.Extensions.Logging;

namespace SeldeVel.Agent.Telemetry;

/// <summary>
/// Implements IClosedLapSource through the CompetitiveLapClosed event. Mutable recorder state and
/// the batches are read and changed under _gate; awaited writes, the drain and checkpoint recovery
/// run outside it.
/// </summary>
public class SessionRecorder : IClosedLapSource
{
    private readonly ILogger<SessionRecorder> _logger;
    /// <summary>
    /// Summary queue fed with EnqueueIfAbsent, which returns false when the same summary is already
    /// present (checkpoint recovery relies on that to drop duplicates).
    /// </summary>
    private readonly SessionSummaryQueue _queue;
    /// <summary>
    /// Uploads the queue; RunExclusiveAsync is used so that queuing a summary and marking its
    /// capture closed cannot interleave with a drain.
    /// </summary>
    private readonly SessionSummaryDrainService _drain;
    /// <summary>
    /// Target of every local write and of the capture lifecycle calls (hold, register, barrier,
    /// discard, close, end).
    /// </summary>
    private readonly LocalFrameStore _localFrameStore;

    /// <summary>One capture's local work, ordered and awaitable. The upload summary queues only after
    /// every write registered before it has been confirmed on disk.</summary>
    private sealed class PersistenceBatch
    {
        /// <summary>
        /// Pump starts as a completed task holding true, so the property is non-null before
        /// FlushUnlocked assigns a real pump.
        /// </summary>
        public PersistenceBatch(Guid sessionId) { SessionId = sessionId; Pump = Task.FromResult(true); }
        public Guid SessionId { get; }
        /// <summary>
        /// FIFO queue of pending writes; the head is removed only after its write succeeds, so a
        /// failed write stays first and is retried by the next pump.
        /// </summary>
        public List<LocalWrite> Writes { get; } = new();
        /// <summary>
        /// Set by CloseCurrentSessionUnlocked. A closed batch whose writes are done gets its
        /// summary queued (if there is one) and is then removed from _batches.
        /// </summary>
        public bool Closed { get; set; }
        /// <summary>
        /// Null when the session closed without laps or segments; a discard write is queued instead
        /// and nothing is uploaded.
        /// </summary>
        public CreateSessionRequest? Summary { get; set; }
        /// <summary>
        /// Set once the exclusive queue step succeeded, or when the batch is suppressed, so the
        /// summary step runs at most once.
        /// </summary>
        public bool SummaryQueued { get; set; }
        /// <summary>
        /// Owner scope from the verified local session binding at session start, NoLogin without
        /// one; every lifecycle and barrier call for this session uses it.
        /// </summary>
        public SessionOwnerScope Scope { get; init; } = SessionOwnerScope.NoLogin;
        /// <summary>
        /// Set by the registration write when the session was already barred before it could be
        /// registered; the pump then drops all writes and treats the summary as handled.
        /// </summary>
        public bool Suppressed { get; set; }
        /// <summary>
        /// True while a pump task owns the batch; FlushUnlocked reads it so a batch never has two
        /// pumps at once.
        /// </summary>
        public bool Pumping { get; set; }
        public Task<bool> Pump { get; set; }
        /// <summary>
        /// Last write or queueing failure, surfaced by FinalizeSessionAsync as the inner exception;
        /// cleared when a pump empties the batch.
        /// </summary>
        public Exception? LastError { get; set; }
    }

    /// <summary>
    /// Label is used only in log messages; Run is the deferred write that the pump awaits outside
    /// the lock.
    /// </summary>
    private sealed record LocalWrite(string Label, Func<Task> Run);

    /// <summary>
    /// The open session, or null between sessions; closing a session sets it back to null.
    /// </summary>
    private SessionContext? _current;
    /// <summary>
    /// Identity of the last session that produced a summary; IsStaleContinuation compares new
    /// frames against it so leftover frames do not open another session.
    /// </summary>
    private SessionFingerprint? _lastFinalized;
    /// <summary>
    /// Latest AC capture metadata; copied into each AC session at its start.
    /// </summary>
    private SessionCaptureDto? _pendingCapture;
    /// <summary>
    /// Latest PISTA capture from the manual selection; copied into the next PISTA session at its
    /// start and may be null.
    /// </summary>
    private SessionCaptureDto? _pendingPistaCapture;
    /// <summary>
    /// Selection and context of the last accepted manual PISTA selection; Guid.Empty until one is
    /// applied.
    /// </summary>
    private Guid _lastPistaManualSelectionId;
    private Guid _lastPistaManualContextId;
    /// <summary>
    /// Last handled interruption, so a repeated discontinuity signal with the same id is ignored.
    /// </summary>
    private Guid _lastPistaInterruptionId;
    /// <summary>
    /// Coverage contract re-applied to the accumulator at every lap reset.
    /// </summary>
    private LapCoverageConfig? _coverageConfig;
    /// <summary>
    /// Coverage of the last closed lap; TakeLastLapCoverage hands it out once.
    /// </summary>
    private LapCoverageSummary? _lastLapCoverage;
    /// <summary>
    /// Every batch not yet fully confirmed, open and closed; the pump removes a closed batch once
    /// it is done.
    /// </summary>
    private readonly List<PersistenceBatch> _batches = new();
    private readonly object _gate = new();
    /// <summary>
    /// Remembers the last ignored simulator instance so the "ignoring finalized session" message is
    /// logged once per instance.
    /// </summary>
    private string _lastIgnoredSessionInstanceId = string.Empty;
    /// <summary>
    /// Cleared when a frame is accepted, so the next skip of the same reason is logged again.
    /// </summary>
    private string _lastSkipReason = string.Empty;

    public SessionRecorder(
        ILogger<SessionRecorder> logger,
        SessionSummaryQueue queue,
        SessionSummaryDrainService drain,
        LocalFrameStore localFrameStore)
    {
        _logger = logger;
        _queue = queue;
        _drain = drain;
        _localFrameStore = localFrameStore;
    }

    /// <summary>Binds a PISTA tanda to an explicit manual selection. Replaces the current PISTA tanda only
    /// for a different selection.</summary>
    public void ApplyPistaManualSession(PistaManualSelection selection, SessionCaptureDto capture)
    {
        // Both ids must be set and the phase a defined enum value; the check runs before the lock,
        // so invalid input changes no state.
        if (selection.ContextId == Guid.Empty || selection.SelectionId == Guid.Empty
            || !Enum.IsDefined(selection.Phase))
            throw new ArgumentException("A scoped explicit PISTA selection is required.", nameof(selection));
        lock (_gate)
        {
            // Re-applying the same selection returns here, so its capture argument is not applied
            // either.
            if (selection.SelectionId == _lastPistaManualSelectionId) return;
            // Only an open PISTA session is closed; a session of another simulator stays open. The
            // next PISTA frame starts a new session with the capture stored below.
            if (_current?.SimulatorId == "PISTAMotorsport") CloseCurrentSessionUnlocked();
            _lastPistaManualSelectionId = selection.SelectionId;
            _lastPistaManualContextId = selection.ContextId;
            // Cloned so later changes to the caller's object do not reach the recorder.
            _pendingPistaCapture = CloneCapture(capture);
        }
    }

    /// <summary>Handles one pause in an explicit tanda. Keeps the open trace once as an incomplete
    /// segment and resets the lap accumulator. Ignored for an unrelated selection or a repeated interruption.</summary>
    internal void ApplyPistaModeDiscontinuity(PistaModeDiscontinuity signal)
    {
        lock (_gate)
        {
            // The signal must carry a selection, match both the current selection and its context,
            // and carry an interruption id not seen before.
            if (signal.SelectionId == Guid.Empty || signal.SelectionId != _lastPistaManualSelectionId
                || signal.ContextId != _lastPistaManualContextId || signal.InterruptionId == _lastPistaInterruptionId) return;
            // Recorded before the session check, so a repeat is ignored even when no matching
            // session is open.
            _lastPistaInterruptionId = signal.InterruptionId;
            // The capture is stored even without a matching open session, so the next session of
            // this selection starts with it.
            SetPistaCaptureUnlocked(signal.SelectionId, signal.Capture);
            var context = _current;
            // A PISTA session belongs to a selection when its simulator instance id equals the
            // selection id formatted with "N" (32 hex digits, no hyphens).
            if (context is null || context.SimulatorId != "PISTAMotorsport"
                || context.SessionInstanceId != signal.SelectionId.ToString("N")) return;
            var frame = context.LastFrame;
            // Without a last frame nothing has been accumulated, so there is neither a trace to
            // keep nor a frame to reset from.
            if (frame is null) return;
            // Returns false when the capture lacks the controlled-capture signal or the lap is
            // empty; the accumulator is reset either way.
            var kept = SaveControlledPartialSegment(context);
            ResetLapAccumulators(frame);
            _logger.LogInformation("[SessionRecorder] PISTA driving interrupted ({Reason}); {Action}.",
                signal.Reason, kept ? "previous trace kept as an incomplete segment" : "no open trace to keep");
        }
    }

    /// <summary>Hands down the capture used by the current manual PISTA selection and updates the current
    /// tanda when it belongs to that selection.</summary>
    public void UpdatePistaCapture(Guid selectionId, SessionCaptureDto capture)
    {
        lock (_gate)
        {
            // Updates for any other selection, including one replaced by a newer selection, are
            // ignored.
            if (selectionId != _lastPistaManualSelectionId) return;
            SetPistaCaptureUnlocked(selectionId, capture);
        }
    }

    private void SetPistaCaptureUnlocked(Guid selectionId, SessionCaptureDto capture)
    {
        // Stored for the next session even when the open session does not belong to this
        // selection.
        _pendingPistaCapture = CloneCapture(capture);
        // Only the open PISTA session of the same selection (matched through its "N"-formatted id)
        // takes the capture and gets a metadata write.
        if (_current?.SimulatorId == "PISTAMotorsport" && _current.SessionInstanceId == selectionId.ToString("N"))
        {
            _current.Capture = CloneCapture(capture);
            if (_current.Capture!.PresentSignals.Contains("pista-controlled-capture:v1"))
            {
                // The id and capture are copied into locals so the deferred write does not read
                // _current, which may be another session or null when it runs.
                var summaryId = _current.SessionId;
                var summaryCapture = CloneCapture(_current.Capture)!;
                AddLocalWriteUnlocked(_current, "metadata",
                    () => _localFrameStore.SaveSessionCaptureAsync(summaryId, summaryCapture));
            }
            else
            {
                // Both branches queue on the session's batch, so the metadata write lands after
                // every earlier write of the same session.
                var sessionId = _current.SessionId;
                AddLocalWriteUnlocked(_current, "metadata",
                    () => _localFrameStore.SaveSessionCaptureAsync(sessionId, capture));
            }
        }
    }

    public void SetCaptureMetadata(SessionCaptureDto capture)
    {
        // Cloned before taking the lock; the clone is always kept as pending metadata for the next
        // AC session.
        var metadata = CloneCapture(capture);
        Guid sessionId = default;
        SessionCaptureDto? persist = null;
        lock (_gate)
        {
            _pendingCapture = metadata;
            // Only an open AC session takes new metadata, and only when its JSON form differs from
            // the current capture, so repeating the same metadata queues no write.
            if (_current is not null
                && _current.SimulatorId == SimulatorId.AssettoCorsa.ToString()
                && !CaptureEquals(_current.Capture, metadata))
            {
                _current.Capture = CloneCapture(metadata);
                sessionId = _current.SessionId;
                persist = CloneCapture(metadata);

                // Queued on the tanda's writer: slow storage must not stall a competitive lap close.
                if (persist is not null)
                    AddLocalWriteUnlocked(_current, "metadata", () => _localFrameStore.SaveSessionCaptureAsync(sessionId, persist));
            }
        }
    }

    /// <summary>Installs the coverage contract that the next started lap freezes
    /// (<see cref="LapCoverageConfig"/>). Takes effect at the next lap reset.</summary>
    public void ConfigureCompetitiveCoverage(LapCoverageConfig? config)
    {
        lock (_gate)
        {
            // Stored so every ResetLapAccumulators re-applies it; the open lap's accumulator
            // receives it right away.
            _coverageConfig = config;
            var current = _current;
            if (current is null) return;
            current.Lap.ConfigureCoverage(config);
        }
    }

    /// <summary>Takes the coverage result of the last closed lap so the real-time stage can
    /// put it into the closed-lap record next to the frames.</summary>
    public LapCoverageSummary? TakeLastLapCoverage()
    {
        lock (_gate)
        {
            // Take-once: a second call returns null until another lap closes.
            var value = _lastLapCoverage;
            _lastLapCoverage = null;
            return value;
        }
    }

    /// <summary>Fired with the immutable capture when a simulator lap closes; the real-time stage observes
    /// it while the live telemetry continues.</summary>
    public event Action<ClosedLapCapture>? CompetitiveLapClosed;

    /// <summary>Session-wide AC condition bounds so far, or null outside an open session. For the
    /// official summary; per-lap snapshots live on the lap captures.</summary>
    public AcConditionSessionEvidence? SnapshotAcConditions()
    {
        // Snapshot is taken under the lock so it reflects a consistent point in the frame stream.
        lock (_gate) return _current?.AcConditions.Snapshot();
    }

    /// <summary>Durable stage of the two-stage publish: scoped journal, once, no upload. Forwards to the store.</summary>
    public Task<CompetitiveLapCommitReceipt> CommitCompetitiveLapAsync(
        CompetitiveLapCommitRequest request, CancellationToken cancellationToken = default)
        => _localFrameStore.CommitCompetitiveLapAsync(request, cancellationToken);

    /// <summary>
    /// Also forwards to the store without taking the recorder lock.
    /// </summary>
    public Task<IReadOnlyList<CompetitiveLapCommitReceipt>> RecoverCompetitiveLapCommitsAsync(
        Guid attemptId, CancellationToken cancellationToken = default)
        => _localFrameStore.RecoverCompetitiveLapCommitsAsync(attemptId, cancellationToken);

    /// <summary>
    /// Checks run in order: paused frame, empty track or car, unusable session type, then session
    /// start or change; all under the lock, so frames are handled one at a time and queued writes
    /// follow frame order.
    /// </summary>
    public void ProcessFrame(TelemetryFrame frame)
    {
        lock (_gate)
        {
            if (frame.IsPaused)
            {
                // A paused frame with an open session is not accumulated and does not become
                // LastFrame, but AC conditions and the field are still noted.
                if (_current is not null)
                {
                    NoteAcConditions(frame);
                    // PISTA: keep the open trace once as an incomplete segment, never synthesize a timed
                    // lap, and keep the tanda open for resume.
                    if (frame.SimulatorId == SimulatorId.PISTAMotorsport)
                    {
                        SaveControlledPartialSegment(_current);
                        ResetLapAccumulators(frame);
                    }
                    else
                    {
                        // Non-PISTA simulators can still close a lap on a paused frame if the lap
                        // counter advanced by one.
                        TryCloseLapFromFrame(frame);
                    }
                    NoteField(frame);
                }
                // Reported even when the pause was handled; ReportSkip logs each reason only once
                // in a row.
                ReportSkip("simulator reports the game as paused", frame);
                return;
            }

            if (string.IsNullOrWhiteSpace(frame.TrackName) || string.IsNullOrWhiteSpace(frame.CarModel))
            {
                ReportSkip("track name or car model is empty", frame);
                return;
            }

            if (!HasUsableSessionType(frame.SessionType))
            {
                ReportSkip("session type is not usable", frame);
                return;
            }

            // A usable frame clears the skip reason so a later skip is logged again.
            _lastSkipReason = string.Empty;

            if (_current is null)
            {
                // Leftover frames of a just finalized session open no new session.
                if (IsStaleContinuation(frame)) return;
                StartSession(frame);
            }
            else if (IsNewSession(frame))
            {
                // Read before closing because closing sets _current to null.
                var previousType = _current.SessionType;
                var incomingType = NormalizeSessionType(frame.SessionType);
                // Closing only queues the summary or discard on the batch; nothing here waits for
                // disk.
                var saved = CloseCurrentSessionUnlocked();
                _logger.LogInformation(
                    "[SessionRecorder] Session change ({From} → {To}). {Action}.",
                    previousType,
                    incomingType,
                    saved ? "Saving previous tanda" : "Previous tanda had no laps");
                // After a change, a new session starts unless the frame belongs to the session
                // that was just finalized, in which case _current stays null.
                if (!IsStaleContinuation(frame))
                    StartSession(frame);
            }

            // Null here when the frame was judged stale; otherwise the frame is recorded into the
            // new or continuing session.
            if (_current is not null)
                RecordFrameUnlocked(frame);
        }
    }

    /// <summary>Closes the current session, waits for every capture's local writes to be confirmed, and
    /// only then drains the queue, so a summary reaches the API after its lap telemetry is on disk.</summary>
    public async Task FinalizeSessionAsync(CancellationToken cancellationToken = default)
    {
        // One task per batch, taken under the lock; FlushUnlocked returns a running pump instead
        // of starting a second one.
        Task<bool>[] flushes;
        lock (_gate)
        {
            CloseCurrentSessionUnlocked();
            flushes = _batches.Select(FlushUnlocked).ToArray();
        }

        // The token cancels only this wait; the pumps themselves keep running.
        var results = await Task.WhenAll(flushes).WaitAsync(cancellationToken).ConfigureAwait(false);
        // A false result means a pump hit a failure; that batch keeps its writes and summary in
        // memory for a later flush.
        if (results.Contains(false))
        {
            Exception? cause;
            // The first non-null error across all batches becomes the inner exception.
            lock (_gate) cause = _batches.Select(batch => batch.LastError).FirstOrDefault(error => error is not null);
            throw new IOException(
                $"Local persistence of {results.Count(ok => !ok)} session(s) is not confirmed; their " +
                "summaries stay unqueued for a retry.", cause);
        }

        // The captures are on disk; only now is it honest to let the drain upload them.
        if (flushes.Length > 0) await DrainSafeAsync();
    }

    /// <summary>Queues the summaries of abandoned PISTA tandas from their checkpoints, unless the tanda is
    /// in use, has more than one owner, or its owner's barrier blocks upload. A failure leaves the
    /// checkpoint for the next call.</summary>
    public async Task<int> RecoverPistaCheckpointsAsync()
    {
        // Counts only summaries that were newly queued; checkpoints dropped as duplicates do not
        // count.
        var queued = 0;
        // Runs without the recorder lock; each checkpoint is handled inside the drain's exclusive
        // section below.
        var checkpoints = await _localFrameStore.LoadAbandonedPistaCheckpointsAsync().ConfigureAwait(false);
        foreach (var (sessionId, summary) in checkpoints)
        {
            try
            {
                await _drain.RunExclusiveAsync(async () =>
                {
                    using var lease = await _localFrameStore.Lifecycle
                        .TryAcquireReadAsync(sessionId).ConfigureAwait(false);
                    // A null lease means the session is in use; the checkpoint stays for a later
                    // call.
                    if (lease is null) return;
                    var owners = await _localFrameStore.Lifecycle
                        .FindOwnersAsync(sessionId).ConfigureAwait(false);
                    // An ambiguous owner, or a barrier that blocks upload, keeps the checkpoint.
                    if (owners.Count > 1
                        || (owners.Count == 1
                            && (await _localFrameStore.Lifecycle.GetBarrierAsync(owners[0].Scope, sessionId)
                                .ConfigureAwait(false))
                            .BlocksUpload))
                        return;
                    if (_queue.EnqueueIfAbsent(summary)) queued++;
                    else _logger.LogInformation(
                        "[SessionRecorder] PISTA tanda {SessionId} already has its final request queued; " +
                        "checkpoint dropped.", sessionId);
                    // Cleared whether the summary was newly queued or already present; a throw
                    // before this line leaves the checkpoint in place.
                    await _localFrameStore.ClearPistaCheckpointAsync(sessionId).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // A failure on one checkpoint is logged and the loop continues with the next.
                _logger.LogWarning(error,
                    "[SessionRecorder] PISTA checkpoint {SessionId} not recovered; kept for the next start.",
                    sessionId);
            }
        }

        if (queued > 0) _logger.LogInformation(
            "[SessionRecorder] Recovered {Count} PISTA tanda summary(ies) from crash checkpoints.", queued);
        return queued;
    }

    public bool HasUnconfirmedPersistence
    {
        // Counts closed batches still waiting for their summary step or removal, and open batches
        // with pending writes; an open batch with an empty queue does not count.
        get { lock (_gate) return _batches.Any(batch => batch.Closed || batch.Writes.Count > 0); }
    }

    private void StartSession(TelemetryFrame frame)
    {
        // SessionId is a new Guid owned by the recorder; the simulator's own id is kept separately
        // as SessionInstanceId.
        _current = new SessionContext
        {
            SessionId = Guid.NewGuid(),
            SessionInstanceId = frame.SessionInstanceId,
            StartedAt = DateTime.UtcNow,
            TrackName = frame.TrackName,
            CarModel = frame.CarModel,
            VehicleEntry = frame.VehicleEntry,
            SessionType = NormalizeSessionType(frame.SessionType),
            PlayerName = frame.PlayerName,
            PlayerNick = frame.PlayerNick,
            TyreCompound = frame.TyreCompound,
            LastKnownLapCount = frame.LapCount,
            PenaltiesEnabled = frame.PenaltiesEnabled,
            AidFuelRate = frame.AidFuelRate,
            AidTyreRate = frame.AidTyreRate,
            AidMechanicalDamage = frame.AidMechanicalDamage,
            AidTyreBlankets = frame.AidTyreBlankets,
            AidStabilityControl = frame.AidStabilityControl,
            AidAutoClutch = frame.AidAutoClutch,
            AidAutoBlip = frame.AidAutoBlip
        };
        var simId = frame.SimulatorId is not SimulatorId.Unknown
            ? frame.SimulatorId.ToString()
            : "Unknown";
        _current.SimulatorId = simId;

        // AC takes the pending metadata or, without any, the reduced shared-memory capture; PISTA
        // takes the pending PISTA capture, which may be null; LMU gets a fresh rival book.
        if (frame.SimulatorId == SimulatorId.AssettoCorsa)
            _current.Capture = CloneCapture(_pendingCapture) ?? ReducedAcCapture();
        if (frame.SimulatorId == SimulatorId.PISTAMotorsport)
            _current.Capture = CloneCapture(_pendingPistaCapture);
        if (frame.SimulatorId == SimulatorId.LeMansUltimate)
            _current.LmuBook = new LmuRivalBook();

        // Identity is built only for AC and PISTA; a layout id is kept only for a "named" layout,
        // and any other layout kind becomes null.
        SessionIdentity? identity = frame.SimulatorId is SimulatorId.AssettoCorsa or SimulatorId.PISTAMotorsport
            ? new SessionIdentity(frame.CarId?.Trim() ?? "", frame.TrackId?.Trim() ?? "",
                frame.LayoutKind is "named" or "default" ? frame.LayoutKind : null,
                frame.LayoutKind == "named" ? frame.LayoutId!.Trim() : null)
            : null;
        // A verified local session binding scopes the capture; without one it is recorded as no-login.
        var read = LocalSessionIdentity.TryReadCurrent(out var binding);
        var verified = read ? binding!.Verified : null;

        // The session and batch are held in locals so the registration closure refers to this
        // session even after _current changes.
        var owner = _current;
        var batch = new PersistenceBatch(owner.SessionId)
        {
            Scope = verified?.Scope ?? SessionOwnerScope.NoLogin
        };
        owner.Persistence = batch;
        // Added before the registration write so FinalizeSessionAsync and
        // HasUnconfirmedPersistence see the batch at once.
        _batches.Add(batch);
        // Map admission and the visible initial registration stay in one ordered batch. A new player
        // cannot enter the file while a close/discard barrier owns this tanda.
        var seed = CloneCapture(owner.Capture);
        var (car, track, started) = (frame.CarModel, frame.TrackName, owner.StartedAt);
        // Registration is the first write of the batch, so every later metadata, lap or segment
        // write of this session runs after it.
        AddLocalWriteUnlocked(owner, "registration", async () =>
        {
            // When the hold fails, a write barrier means the session was erased (the batch is
            // suppressed); any other cause throws, the pump logs it and keeps the write for a
            // retry.
            if (!await _localFrameStore.HoldCaptureAsync(batch.SessionId).ConfigureAwait(false))
            {
                if (!await _localFrameStore.Lifecycle.IsSessionWriteBarredAsync(batch.SessionId)
                    .ConfigureAwait(false))
                    throw new IOException("Session is in use by maintenance.");
                // Explicit erasure happened before registration could run. Never recreate the tanda.
                batch.Suppressed = true;
                return;
            }
            // The lifecycle marker is the durable parent row for journals, pins and erasure journals.
            // It must exist before reservations and before the session_header's foreign key.
            await _localFrameStore.Lifecycle.RegisterCaptureStartAsync(
                batch.Scope, verified?.TokenFingerprint, batch.SessionId, simId, started).ConfigureAwait(false);
            await _localFrameStore.RegisterSessionAsync(
                batch.SessionId, simId, track, car, seed, identity).ConfigureAwait(false);
        });
        // The first lap starts at the frame that opened the session.
        ResetLapAccumulators(frame);

        _logger.LogInformation(
            "[SessionRecorder] Session started: {Track} / {Car} / {Type}",
            frame.TrackName,
            frame.CarModel,
            _current.SessionType);
    }

    private bool IsNewSession(TelemetryFrame frame)
    {
        if (_current is null) return false;
        // Instance ids count only when both are non-blank, so a blank id on either side never
        // forces a new session.
        var instanceChanged = !string.IsNullOrWhiteSpace(_current.SessionInstanceId)
            && !string.IsNullOrWhiteSpace(frame.SessionInstanceId)
            && !string.Equals(_current.SessionInstanceId, frame.SessionInstanceId, StringComparison.Ordinal);

        // Track and car compare case-insensitively and types after normalizing, so "Formation"
        // followed by "race" is not a change.
        return instanceChanged
            || !string.Equals(_current.TrackName, frame.TrackName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_current.CarModel, frame.CarModel, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(NormalizeSessionType(_current.SessionType), NormalizeSessionType(frame.SessionType), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank becomes empty, "Formation" (any case) becomes "Race", anything else is trimmed; "
    /// Qualify " becomes "Qualify".
    /// </summary>
    private static string NormalizeSessionType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return string.Empty;

        if (type.Equals("Formation", StringComparison.OrdinalIgnoreCase))
            return "Race";

        return type.Trim();
    }

    /// <summary>
    /// Logs one warning per reason in a row; a different reason, or a reset by an accepted frame,
    /// logs again.
    /// </summary>
    private void ReportSkip(string reason, TelemetryFrame frame)
    {
        if (_lastSkipReason == reason)
            return;

        _lastSkipReason = reason;
        _logger.LogWarning(
            "[SessionRecorder] Not recording {Simulator} frames: {Reason}. track='{Track}' (id '{TrackId}') car='{Car}' sessionType='{SessionType}' lap={Lap} paused={Paused}",
            frame.SimulatorId,
            reason,
            frame.TrackName,
            frame.TrackId,
            frame.CarModel,
            frame.SessionType,
            frame.LapCount,
            frame.IsPaused);
    }

    /// <summary>
    /// Blank types and "Invalid" in any case are unusable; any other text passes.
    /// </summary>
    private static bool HasUsableSessionType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return false;

        return !type.Equals("Invalid", StringComparison.OrdinalIgnoreCase);
    }

    private bool CloseCurrentSessionUnlocked()
    {
        // Without a batch nothing is closed and false is returned.
        var batch = _current?.Persistence;
        if (batch is null) return false;
        // Consumes _current, which is null afterwards.
        var summary = ConsumeCurrentSessionUnlocked();
        if (summary is null)
        {
            // A tanda without completed laps still removed its live capture and closes explicitly.
            batch.Writes.Add(new LocalWrite("discard", () =>
                _localFrameStore.Lifecycle.MarkCaptureDiscardedAsync(batch.Scope, batch.SessionId)));
        }
        batch.Summary = summary;
        batch.Closed = true;
        if (summary is not null)
            _logger.LogInformation(
                "[SessionRecorder] Tanda {SessionId} closed; its summary waits for {Writes} local write(s) " +
                "to be confirmed.", batch.SessionId, batch.Writes.Count);
        // Every batch is flushed, so batches that failed earlier are retried on each close.
        foreach (var pending in _batches) FlushUnlocked(pending);
        return summary is not null;
    }

    private CreateSessionRequest? ConsumeCurrentSessionUnlocked()
    {
        if (_current is null) return null;
        // Segments queued earlier count as data, so a PISTA session with only incomplete segments
        // still produces a summary with no laps.
        var savedControlledSegment = _current.IncompleteSegmentsQueued > 0;

        // The open lap is first kept as a controlled PISTA segment where that applies, then
        // force-closed.
        if (_current.LastFrame is not null && _current.Lap.FrameCount > 0)
        {
            savedControlledSegment |= SaveControlledPartialSegment(_current);
            _logger.LogInformation("[SessionRecorder] Closing in-progress lap at session end.");
            CloseLap(_current.LastFrame, forceClose: true);
        }

        // With neither laps nor segments the session is dropped without a fingerprint, so its
        // leftover frames may open a new session.
        if (_current.CompletedLaps.Count == 0 && !savedControlledSegment)
        {
            _logger.LogInformation("[SessionRecorder] No session data to finalize.");
            _current = null;
            return null;
        }

        // BuildRequest reads _current, so it runs before _current is cleared.
        var request = BuildRequest(DateTime.UtcNow);
        _logger.LogInformation(
            "[SessionRecorder] Grid: {Cars} cars, {Participants} participants, pos {Pos}",
            request.TotalCars,
            request.Participants.Count,
            request.FinalPosition);
        // Remembered so leftover frames of this session do not open another tanda.
        _lastFinalized = new SessionFingerprint(
            _current.SessionInstanceId,
            request.TrackName,
            request.CarModel,
            request.SessionType,
            request.TotalLaps,
            DateTime.UtcNow);
        _current = null;
        return request;
    }

    /// <summary>Saves the current trace once as a labelled incomplete PISTA segment. Repeated pause/close
    /// frames must not multiply storage or poison the persisted geometry evidence.</summary>
    private bool SaveControlledPartialSegment(SessionContext context)
    {
        // Only a PISTA session whose capture carries the controlled-capture signal and whose lap
        // has frames and a last frame gets a segment.
        if (context.SimulatorId != "PISTAMotorsport" || context.Capture is null
            || context.LastFrame is null || context.Lap.FrameCount == 0
            || !context.Capture.PresentSignals.Contains("pista-controlled-capture:v1"))
            return false;
        // The clone lets the missing-signal entry below be added without changing the session's
        // own capture.
        var capture = CloneCapture(context.Capture)!;
        // Frames are copied now, so a later reset of the accumulator does not change the queued
        // segment.
        var frames = context.Lap.Frames.ToList();
        // If a frame lacks real lap-spline distance, do not label this segment as complete geometry.
        if (frames.Any(frame => (frame.PublishedChannels.GetValueOrDefault() & (1L << 49)) == 0)
            && !capture.MissingSignals.Contains("lap-spline-alignment"))
        {
            capture.MissingSignals.Add("lap-spline-alignment");
        }
        var segment = new SessionCaptureSegment
        {
            SessionId = context.SessionId,
            Capture = capture,
            Identity = new SessionIdentity(context.LastFrame.CarId, context.LastFrame.TrackId,
                context.LastFrame.LayoutKind, context.LastFrame.LayoutId),
            Frames = frames
        };
        // Each saved segment gets its own id, used both in the write label and by the store.
        var segmentId = Guid.NewGuid();
        AddLocalWriteUnlocked(context, $"segment {segmentId:N}",
            () => _localFrameStore.SaveIncompleteSegmentAsync(segment, segmentId));
        // ConsumeCurrentSessionUnlocked reads this counter to treat the session as having data.
        context.IncompleteSegmentsQueued++;
        return true;
    }

    /// <summary>Queues local work for a capture and immediately starts its one pump. Callers hold the
    /// recorder gate, so batch order is per-capture frame order with no per-frame worker, and a save's
    /// seconds never stall a lap close.</summary>
    private void AddLocalWriteUnlocked(SessionContext context, string label, Func<Task> write)
    {
        // Safety net: a tanda born without the standard capture-start path still batches its writes.
        context.Persistence ??= NewBatch(context.SessionId);
        context.Persistence.Writes.Add(new LocalWrite(label, write));
        // If a pump is already running it picks up the new write, since it re-reads the queue
        // under the lock on every loop.
        FlushUnlocked(context.Persistence);

        PersistenceBatch NewBatch(Guid id)
        {
            var batch = new PersistenceBatch(id);
            _batches.Add(batch);
            return batch;
        }
    }

    /// <summary>Starts the batch's pump if idle and returns the awaited outcome (never faults). On
    /// failure the in-memory batch is kept for a later retry — no data is lost, nothing deleted.</summary>
    private Task<bool> FlushUnlocked(PersistenceBatch batch)
    {
        // A running pump is returned as is, so callers share one outcome.
        if (batch.Pumping) return batch.Pump;
        batch.Pumping = true;
        // Task.Run keeps the write code off the caller, which still holds _gate; the pump's first
        // lock waits until the caller releases it.
        batch.Pump = Task.Run(() => PumpAsync(batch));
        return batch.Pump;
    }

    private async Task<bool> PumpAsync(PersistenceBatch batch)
    {
        // Each loop picks one step under the lock (head write, then summary, then finish) and does
        // the I/O outside it.
        while (true)
        {
            LocalWrite? write = null;
            CreateSessionRequest? summary = null;
            lock (_gate)
            {
                // A suppressed batch drops its writes and counts its summary as handled, so it
                // goes straight to the finish branch.
                if (batch.Suppressed)
                {
                    batch.Writes.Clear();
                    batch.SummaryQueued = true;
                }
                // Writes come before the summary, so a summary is queued only after every write
                // registered before it succeeded.
                if (batch.Writes.Count > 0) write = batch.Writes[0];
                else if (batch.Closed && batch.Summary is not null && !batch.SummaryQueued) summary = batch.Summary;
                else
                {
                    // Only a closed batch ends its capture and leaves _batches; an open batch
                    // stays registered with Pumping false.
                    if (batch.Closed)
                    {
                        // The tanda is fully off disk; its live capture may finally go.
                        _localFrameStore.EndCapture(batch.SessionId);
                        _batches.Remove(batch);
                    }
                    batch.Pumping = false;
                    // Success clears the error reported by FinalizeSessionAsync.
                    batch.LastError = null;
                    return true;
                }
            }

            try
            {
                if (write is not null)
                {
                    // Runs outside the lock so slow storage does not block frame processing.
                    await write.Run().ConfigureAwait(false);
                }
                else
                {
                    // Queue the summary and close the capture under the same exclusion as the upload drain.
                    await _drain.RunExclusiveAsync(async () =>
                    {
                        // The barrier is read under the same exclusion as the upload drain.
                        var cursor = await _localFrameStore.Lifecycle.GetBarrierAsync(
                            batch.Scope, batch.SessionId).ConfigureAwait(false);
                        // A barrier that blocks upload keeps the summary out of the queue.
                        if (!cursor.BlocksUpload) _queue?.EnqueueIfAbsent(summary!);
                        // The crash checkpoint is cleared only for PISTA summaries with at least
                        // one lap.
                        if (summary!.SimulatorId == "PISTAMotorsport" && summary.Laps.Count > 0)
                            await _localFrameStore.ClearPistaCheckpointAsync(summary.ClientSessionId).ConfigureAwait(false);
                        await _localFrameStore.Lifecycle.MarkCaptureClosedAsync(batch.Scope, batch.SessionId,
                            summary.EndedAt).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                lock (_gate)
                {
                    // Clearing Pumping lets the next flush start a new pump that retries the same
                    // head write or summary step.
                    batch.Pumping = false;
                    batch.LastError = error;
                }
                _logger.LogWarning(error,
                    "[SessionRecorder] Local {Write} of tanda {SessionId} not confirmed; kept in memory " +
                    "for a retry.", write?.Label ?? "summary queueing", batch.SessionId);
                return false; // nothing deleted, capture state untouched; the next write/load retries
            }

            lock (_gate)
            {
                // The head is removed, or the summary marked queued, only after success, so a
                // retry never repeats a confirmed step.
                if (write is not null) batch.Writes.RemoveAt(0);
                else batch.SummaryQueued = true;
            }
            if (summary is not null)
            {
                LogFinalizing(summary);
                _logger.LogInformation(
                    "[SessionRecorder] Summary of tanda {SessionId} queued after its local writes were " +
                    "confirmed.", batch.SessionId);
                // Not awaited; DrainSafeAsync logs its own failures, so the pump does not fault.
                _ = DrainSafeAsync(); // take it to the API now, not at the next boot
            }
        }
    }

    private async Task DrainSafeAsync()
    {
        try
        {
            // Any drain exception is logged and swallowed so callers and pumps keep going.
            await _drain.DrainOnceAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SessionRecorder] Failed to drain session queue.");
        }
    }

    private void LogFinalizing(CreateSessionRequest request)
    {
        _logger.LogInformation(
            "[SessionRecorder] Finalizing session: {Track} / {Car} / {Type} — {Laps} laps.",
            request.TrackName,
            request.CarModel,
            request.SessionType,
            request.TotalLaps);
    }

    private void RecordFrameUnlocked(TelemetryFrame frame)
    {
        if (_current is null) return;

        // AMS2: frames recorded before the lap timer started are not part of the first lap.
        if (frame.SimulatorId == SimulatorId.AMS2
            && _current.CompletedLaps.Count == 0
            && _current.Lap.FrameCount > 0
            && !_current.Lap.HasTimedSamples
            && _current.LastFrame is { CurrentLapTimeMs: <= 0 }
            && frame.CurrentLapTimeMs > 0)
        {
            // First timed sample after an untimed run-up: start the lap at the timed start.
            ResetLapAccumulators(frame);
        }

        // AC standing start: the run-up from the grid to the first line crossing is not a lap.
        if (frame.SimulatorId == SimulatorId.AssettoCorsa
            && !_current.AcTimedLapStarted
            && _current.Lap.FrameCount > 0
            && frame.LapCount == _current.LastKnownLapCount
            && IsAcFirstLineCrossingFromTheGrid(_current.LastFrame, frame))
        {
            _logger.LogInformation(
                "[SessionRecorder] AC first crossing of the line from a standing start; the {Frames} run-up frames are not part of the lap.",
                _current.Lap.FrameCount);
            ResetLapAccumulators(frame);
            // Set to true, so the grid check does not run again until a segment reset clears the
            // flag.
            _current.AcTimedLapStarted = true;
        }

        // F1 cooldown lap must not count: when the race distance is already filled, a leader's +1 is noise.
        var closedLap = TryCloseLapFromFrame(frame);
        // The lap count is adopted on every recorded frame, whatever the branch above did.
        _current.LastKnownLapCount = frame.LapCount;

        if (!closedLap && !IsF1RaceDistanceAlreadyFilled(frame))
            AccumulateSample(frame);

        // BestPosition keeps the smallest positive position seen; zero means none yet.
        if (frame.Position > 0)
        {
            if (_current.BestPosition == 0 || frame.Position < _current.BestPosition)
                _current.BestPosition = frame.Position;
        }

        // Taken as reported, including zero; BuildRequest prefers it over BestPosition only when
        // positive.
        _current.LastKnownPosition = frame.Position;
        // Set after the lap checks, so those checks compare this frame against the previous one.
        _current.LastFrame = frame;
        NoteField(frame);
        NoteElectricEnergy(frame);
        NoteAcConditions(frame);
        NoteAms2Environment(frame);
        NoteSeasonPack2026(frame);
        NoteSessionSetup(frame);
        NoteLmu(frame);
    }

    /// <returns>True when a valid new lap count closed a lap or an AC segment boundary reset the accumulator; false otherwise.</returns>
    private bool TryCloseLapFromFrame(TelemetryFrame frame)
    {
        if (_current is null) return false;

        // For example, a last count of 3 and a frame count of 4 give delta 1 and close lap 4; a
        // frame count of 6 gives delta 3 and closes nothing.
        var delta = frame.LapCount - _current.LastKnownLapCount;

        if (_current.LastKnownLapCount >= 0 && delta == 1)
        {
            // With the F1 race distance filled, the +1 adopts the count and drops the open samples
            // instead of closing a lap.
            var racePlus1 = IsF1RaceDistanceAlreadyFilled(frame);
            if (racePlus1)
            {
                _logger.LogInformation(
                    "[SessionRecorder] F1 race distance already filled ({Have}/{Want}); ignoring cooldown lap +1.",
                    _current.CompletedLaps.Count,
                    frame.NumberOfLaps);
                _current.LastKnownLapCount = frame.LapCount;
                if (_current.Lap.FrameCount > 0)
                    ResetLapAccumulators(frame);
                return false;
            }

            // Set for every simulator; only the AC checks read it.
            _current.AcTimedLapStarted = true;
            CloseLap(frame);
            _current.LastKnownLapCount = frame.LapCount;
            return false;
        }

        // A jump adopts the new count without closing a lap and without resetting the accumulator,
        // so the open samples keep accumulating.
        if (delta > 1)
        {
            _logger.LogWarning(
                "[SessionRecorder] Lap count jumped from {From} to {To}; ignoring catch-up.",
                _current.LastKnownLapCount,
                frame.LapCount);
            _current.LastKnownLapCount = frame.LapCount;
            _current.AcTimedLapStarted = true;
            return false;
        }

        // An AC counter drop marks a new segment: the open frames are dropped and the grid check
        // is re-armed. Other simulators only adopt the lower count in the caller.
        if (delta < 0 && frame.SimulatorId == SimulatorId.AssettoCorsa)
        {
            var priorLapCount = _current.LastKnownLapCount;
            var discardedFrameCount = _current.Lap.FrameCount;
            ResetLapAccumulators(frame);
            _current.AcTimedLapStarted = false;
            _current.LastKnownLapCount = frame.LapCount;
            _logger.LogInformation(
                "[SessionRecorder] AC lap counter decreased from {From} to {To}; discarded {Frames} incomplete frames at the segment boundary.",
                priorLapCount,
                frame.LapCount,
                discardedFrameCount);
            return true;
        }

        // AC restart that leaves the counter unchanged; handled like a counter drop.
        if (delta == 0
            && frame.SimulatorId == SimulatorId.AssettoCorsa
            && IsAcRestartBoundaryWithoutLapCounterChange(_current.LastFrame, frame))
        {
            var previous = _current.LastFrame!;
            var discardedFrameCount = _current.Lap.FrameCount;
            ResetLapAccumulators(frame);
            _current.AcTimedLapStarted = false;
            // LastFrame is set here so the restart frame is the reference for the next check.
            _current.LastFrame = frame;
            _logger.LogInformation(
                "[SessionRecorder] AC lap clock/track position reset without lap counter change ({PreviousMs}ms/{PreviousPosition:F3} to {CurrentMs}ms/{CurrentPosition:F3}); discarded {Frames} incomplete frames at the segment boundary.",
                previous.CurrentLapTimeMs,
                previous.NormalizedCarPosition,
                frame.CurrentLapTimeMs,
                frame.NormalizedCarPosition,
                discardedFrameCount);
            return true;
        }

        return false;
    }

    /// <summary>True for AC's standing-start grid pass: the first timer start after a real countdown,
    /// while track position moves from the finish zone to the beginning of the spline.</summary>
    internal static bool IsAcFirstLineCrossingFromTheGrid(TelemetryFrame? previous, TelemetryFrame current)
    {
        // Both frames need finite positions, the previous clock at least 1000 ms and a clock drop
        // of at least 1000 ms. For example, 45000 ms at 0.97 followed by 200 ms at 0.02 is true,
        // while 500 ms before gives false.
        if (previous is null || previous.CurrentLapTimeMs < 1000
            || previous.CurrentLapTimeMs - current.CurrentLapTimeMs < 1000) return false;
        var from = previous.NormalizedCarPosition;
        var to = current.NormalizedCarPosition;
        if (!float.IsFinite(from) || !float.IsFinite(to)) return false;
        return to <= 0.1f && (from >= 0.9f || from <= 0.1f);
    }

    private static bool IsAcRestartBoundaryWithoutLapCounterChange(TelemetryFrame? previous, TelemetryFrame current)
    {
        // For example, 30000 ms at 0.40 followed by 100 ms at 0.05 is a restart: the clock drops
        // 29900 ms and the position moves 0.35. Going from 0.95 to 0.03 is a wrap and does not
        // count.
        if (previous is null || previous.CurrentLapTimeMs < 2000) return false;

        // Require a real restart gap instead of normal spline sparsity. A current clock near
        // zero at a new boundary is a valid start-line sample, not a timer reset.
        var lapClockDeceleration = previous.CurrentLapTimeMs - current.CurrentLapTimeMs;
        if (lapClockDeceleration < 2000) return false;

        var from = previous.NormalizedCarPosition;
        var to = current.NormalizedCarPosition;
        if (!float.IsFinite(from) || !float.IsFinite(to) || from < 0f || from > 1f || to < 0f || to > 1f)
            return false;

        // Physical over-the-line wrap remains valid even if Shared Memory's lap counter lags.
        if (from >= 0.9f && to <= 0.1f) return false;
        var positionMove = MathF.Abs(to - from);
        // A move under 0.1 of the lap with a large clock drop is not treated as a restart.
        return positionMove >= 0.1f;
    }

    private static bool IsF1(SimulatorId simulatorId) =>
        simulatorId is SimulatorId.F125 or SimulatorId.F124 or SimulatorId.F123;

    /// <summary>
    /// For example, with 5 race laps and 5 completed the distance is filled; a NumberOfLaps of 0
    /// never counts as filled.
    /// </summary>
    private bool IsF1RaceDistanceAlreadyFilled(TelemetryFrame frame) =>
        _current is not null
        && IsF1(frame.SimulatorId)
        && frame.NumberOfLaps > 0
        && _current.CompletedLaps.Count >= frame.NumberOfLaps;

    /// <summary>
    /// True when this frame belongs to the session that was just finalized (same simulator session id, or
    /// same track+car+type shortly after the save); callers then do not start another tanda.
    /// </summary>
    private bool IsStaleContinuation(TelemetryFrame frame)
    {
        // With no finalized session nothing is stale.
        if (_lastFinalized is not SessionFingerprint lastFinalized)
            return false;

        // When both sides carry instance ids, the frame is stale exactly when the ids match, with
        // no time limit; differing ids never count as stale.
        if (!string.IsNullOrWhiteSpace(frame.SessionInstanceId)
            && !string.IsNullOrWhiteSpace(lastFinalized.SessionInstanceId))
        {
            if (!string.Equals(frame.SessionInstanceId, lastFinalized.SessionInstanceId, StringComparison.Ordinal))
                return false;

            if (!string.Equals(_lastIgnoredSessionInstanceId, frame.SessionInstanceId, StringComparison.Ordinal))
            {
                _lastIgnoredSessionInstanceId = frame.SessionInstanceId;
                _logger.LogInformation(
                    "[SessionRecorder] Ignoring finalized simulator session {SessionInstanceId}.",
                    frame.SessionInstanceId);
            }

            return true;
        }

        // Without ids, the fallback applies only within two minutes of the last finalize.
        if ((DateTime.UtcNow - lastFinalized.EndedAt).TotalMinutes > 2)
            return false;

        // A frame at lap 0 or below may start a fresh session even inside the window.
        if (frame.LapCount <= 0)
            return false;

        // For example, a session saved 90 seconds ago on the same track, car and normalized type
        // ignores a frame at lap 3; three minutes later the same frame starts a new session.
        var sameSession =
            string.Equals(lastFinalized.TrackName, frame.TrackName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(lastFinalized.CarModel, frame.CarModel, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                NormalizeSessionType(lastFinalized.SessionType),
                NormalizeSessionType(frame.SessionType),
                StringComparison.OrdinalIgnoreCase);

        if (!sameSession)
            return false;

        _logger.LogInformation(
            "[SessionRecorder] Ignoring leftover AMS2 frames after save ({Track} / {Car}, lap {Lap}).",
            frame.TrackName,
            frame.CarModel,
            frame.LapCount);
        return true;
    }

    private void ResetLapAccumulators(TelemetryFrame frame)
    {
        // Each new lap re-freezes the installed coverage contract, including a null contract.
        _current?.Lap.ConfigureCoverage(_coverageConfig);
        // Both calls do nothing when no session is open.
        _current?.Lap.Reset(frame);
    }

    private void AccumulateSample(TelemetryFrame frame)
    {
        // LMU: a sample whose telemetry has not advanced is not accumulated.
        if (frame.SimulatorId == SimulatorId.LeMansUltimate
            && frame.Lmu is { TelemetryAdvanced: false })
            return;
        // Any other frame reaching this point is added to the open lap.
        _current?.Lap.Accumulate(frame);
    }

    private void CloseLap(TelemetryFrame frame, bool forceClose = false)
    {
        // An empty lap closes nothing, so repeated close attempts after a reset do nothing.
        if (_current is null || _current.Lap.FrameCount == 0) return;

        // Last F1 lap before "RACE FINISHED" often never crosses the line — do not insert a phantom +1.
        if (forceClose && IsF1RaceDistanceAlreadyFilled(frame))
        {
            _logger.LogInformation(
                "[SessionRecorder] Discarding F1 trailing lap — race distance already filled ({Have}/{Want}).",
                _current.CompletedLaps.Count,
                frame.NumberOfLaps);
            ResetLapAccumulators(frame);
            return;
        }
        var acc = _current.Lap;
        // PISTA: a lap without real lap-spline distance on every sample is kept only as an incomplete segment.
        if (!forceClose && frame.SimulatorId == SimulatorId.PISTAMotorsport &&
            (!frame.DistanceIsLapSpline || acc.Frames.Any(sample =>
                (sample.PublishedChannels.GetValueOrDefault() & (1L << 49)) == 0)))
        {
            SaveControlledPartialSegment(_current);
            ResetLapAccumulators(frame);
            return;
        }
        var sampleCount = acc.FrameCount;
        // lapNumber = completed count + current lap (1-based). On force close, LastKnownLapCount is still
        // the last finished lap, so the trailing lap is one more.
        var lapNumber = frame.SimulatorId == SimulatorId.AMS2
            ? _current.CompletedLaps.Count + 1
            : forceClose
                ? frame.LapCount + 1
                : frame.LapCount;
        var isAms2 = frame.SimulatorId == SimulatorId.AMS2;
        var isF1 = IsF1(frame.SimulatorId);
        // AMS2 always has three sectors; other simulators use the frame's sector count, clamped to 1–3.
        var sectorCount = isAms2 ? 3 : frame.SectorCount > 0 ? Math.Clamp(frame.SectorCount, 1, 3) : 3;
        var s1 = acc.SectorTimes[0];
        var s2 = sectorCount >= 2 ? acc.SectorTimes[1] : 0;
        var s3 = sectorCount >= 3 ? acc.SectorTimes[2] : 0;
        // PISTA publishes the lap's sectors with the lap itself; take them as published.
        var isPista = frame.SimulatorId == SimulatorId.PISTAMotorsport;
        if (isPista && !forceClose)
        {
            s1 = frame.Sector1TimeMs;
            s2 = frame.Sector2TimeMs;
            s3 = frame.Sector3TimeMs;
        }
        if (isF1 && !forceClose
            && frame.LastLapTimeMs > 0
            && frame.Sector1TimeMs > 0 && frame.Sector2TimeMs > 0
            && frame.Sector1TimeMs + frame.Sector2TimeMs < frame.LastLapTimeMs)
        {
            // F1: take the published first two sectors; the last one is derived from the lap time below.
            s1 = frame.Sector1TimeMs;
            s2 = frame.Sector2TimeMs;
            s3 = 0;
        }

        // A forced close starts with no time and an invalid lap; only TryCompleteForceClosedLap
        // can time it, and a PISTA forced close is dropped here (its trace was kept as a segment
        // beforehand).
        var lapTimeMs = forceClose ? 0 : frame.LastLapTimeMs;
        var lapIsValid = frame.IsValidLap && !forceClose;

        if (forceClose)
        {
            if (!isPista && TryCompleteForceClosedLap(frame, sectorCount, ref s1, ref s2, ref s3, out lapTimeMs, out lapIsValid))
            {
                _logger.LogInformation(
                    "[SessionRecorder] Recovered in-progress lap at session end — {Time}ms (S3 derived).",
                    lapTimeMs);
            }
            else
            {
                _logger.LogInformation(
                    "[SessionRecorder] Discarding incomplete in-progress lap at session end (no official time).");
                ResetLapAccumulators(frame);
                return;
            }
        }
        else if (frame.LastLapTimeMs > 0)
        {
            // For example, with 3 sectors, S1 30000 and S2 32000 and no S3, a lap of 95000 ms
            // gives S3 33000; with 2 sectors, S1 40000 and a lap of 81000 give S2 41000. Max
            // clamps a negative remainder to 0.
            if (!isAms2 && sectorCount == 1)
            {
                // Single-checkpoint layouts only expose the full lap.
                s1 = frame.LastLapTimeMs;
                s2 = 0;
                s3 = 0;
            }
            else if (sectorCount == 2 && s1 > 0 && s2 <= 0)
            {
                s2 = Math.Max(0, frame.LastLapTimeMs - s1);
                s3 = 0;
            }
            else if (sectorCount >= 3 && s1 > 0 && s2 > 0 && s3 <= 0)
            {
                s3 = Math.Max(0, frame.LastLapTimeMs - (s1 + s2));
            }
        }

        // For LMU the accumulator's evidence replaces the frame's validity flag.
        if (frame.SimulatorId == SimulatorId.LeMansUltimate && !forceClose)
        {
            lapIsValid = !acc.LmuSawInvalid && acc.LmuCountedTime;
        }

        // Averages divide accumulated sums by the sample count, which the guard at the top keeps
        // above zero. Fuel used is clamped at 0 when fuel rose during the lap, and tyre wear is
        // the change since lap start.
        var lap = new LapDto
        {
            SequenceIndex = _current.CompletedLaps.Count + 1,
            LapNumber = lapNumber,
            LapTimeMs = lapTimeMs,
            IsValid = lapIsValid,
            S1Ms = s1,
            S2Ms = s2,
            S3Ms = s3,
            FuelAtStart = acc.LapStartFuel,
            FuelConsumed = Math.Max(0f, acc.LapStartFuel - frame.FuelLiters),
            RemainingFuel = frame.FuelLiters,
            AvgTyreTempFL = (float)(acc.TyreTempSum[0] / sampleCount),
            AvgTyreTempFR = (float)(acc.TyreTempSum[1] / sampleCount),
            AvgTyreTempRL = (float)(acc.TyreTempSum[2] / sampleCount),
            AvgTyreTempRR = (float)(acc.TyreTempSum[3] / sampleCount),
            MaxTyreTempFL = acc.MaxTyreTemp[0],
            MaxTyreTempFR = acc.MaxTyreTemp[1],
            MaxTyreTempRL = acc.MaxTyreTemp[2],
            MaxTyreTempRR = acc.MaxTyreTemp[3],
            TyreWearDeltaFL = frame.TyreWear[0] - acc.TyreWearAtStart[0],
            TyreWearDeltaFR = frame.TyreWear[1] - acc.TyreWearAtStart[1],
            TyreWearDeltaRL = frame.TyreWear[2] - acc.TyreWearAtStart[2],
            TyreWearDeltaRR = frame.TyreWear[3] - acc.TyreWearAtStart[3],
            MaxBrakeTempFL = acc.MaxBrakeTemp[0],
            MaxBrakeTempFR = acc.MaxBrakeTemp[1],
            MaxBrakeTempRL = acc.MaxBrakeTemp[2],
            MaxBrakeTempRR = acc.MaxBrakeTemp[3],
            MaxSpeedKmh = acc.MaxSpeedKmh,
            MaxRpm = acc.MaxRpm,
            MaxGLateral = acc.MaxGLateral,
            MaxGBraking = acc.MaxGBraking,
            AvgThrottle = (float)(acc.ThrottleSum / sampleCount),
            AvgBrake = (float)(acc.BrakeSum / sampleCount),
            DamageAtEnd = (float[])frame.CarDamage.Clone(),
            FinalPosition = frame.Position,
            TurboBoostAtEnd = frame.TurboBoost,
            PerformanceMeter = frame.PerformanceMeter,
            EnergyAtStart = acc.LapStartEnergy,
            EnergyRemaining = ElectricEnergy.Charge01(frame),
            EnergyDelta = acc.LapStartEnergy - ElectricEnergy.Charge01(frame),
            AvgEnergyDeploy = (float)(acc.EnergyDeploySum / sampleCount),
            MinEnergy = acc.MinEnergy,
            MaxEnergy = acc.MaxEnergy,
            TyreCompound = FirstNonEmpty(frame.TyreCompound, _current.TyreCompound)
        };

        // Adds the LMU energy values and writes its samples; other simulators return at once.
        ApplyLmuLap(lap, frame, acc);

        _current.CompletedLaps.Add(lap);

        // Only a valid lap with a positive time can become the session best.
        if (lap.IsValid && lap.LapTimeMs > 0)
        {
            if (_current.BestLapTimeMs == 0 || lap.LapTimeMs < _current.BestLapTimeMs)
                _current.BestLapTimeMs = lap.LapTimeMs;
        }

        // Works on a copy of the samples, which is prepared for route distance and then
        // compressed.
        var rawFrames = acc.Frames.ToList();
        SplineDistance.PreparePlayerTrace(rawFrames, _current.SimulatorId);
        // Compress keeping the uploaded payload small. Kept samples preserve
        // their measurements exactly and each carries a quantized route distance.
        var framesToSave = InputDeadbandCompressor.Compress(rawFrames);

        _logger.LogInformation("[SessionRecorder] Persist: {Raw} → {Kept} frames for lap {Lap} (FullFidelity={Full})",
            rawFrames.Count, framesToSave.Count, lapNumber, true);

        // Coverage is computed for every lap closed here, but the event below fires only for a
        // normal close.
        _lastLapCoverage = acc.CompleteCoverage(null);

        // Registered before the lap is saved; its shared single-writer publisher preserves frame order.
        if (!forceClose)
            CompetitiveLapClosed?.Invoke(new ClosedLapCapture(
                lapNumber, lap.LapTimeMs,
                new[] { s1, s2, s3 }.Take(Math.Max(0, sectorCount)).Where(item => item > 0).ToArray(),
                framesToSave, (long)acc.ChannelMask, _lastLapCoverage,
                _current.AcConditions.Snapshot()));

        // A track outline of fewer than 50 points is not saved.
        var trackOutline = acc.TrackOutline.Count >= 50 ? acc.TrackOutline.ToList() : null;
        // A controlled PISTA lap is saved together with a frozen checkpoint of the whole summary,
        // including this lap, which was added above.
        if (_current.Capture?.PresentSignals.Contains("pista-controlled-capture:v1") == true)
        {
            var sessionId = _current.SessionId;
            var sequence = lap.SequenceIndex;
            var lapMetadataMask = (long)acc.ChannelMask;
            var checkpoint = FreezeRequest(BuildRequest(DateTime.UtcNow));
            // The checkpoint is an owned snapshot, so later laps cannot mutate its trace or counters.
            AddLocalWriteUnlocked(_current, $"lap {lapNumber}", () => _localFrameStore
                .SavePistaLapFramesConfirmedAsync(
                    sessionId, lapNumber, sequence, framesToSave, trackOutline, lapMetadataMask, checkpoint));
        }
        else
        {
            var sessionId = _current.SessionId;
            var lapMetadataMask = (long)acc.ChannelMask;
            AddLocalWriteUnlocked(_current, $"lap {lapNumber}",
                () => _localFrameStore.SaveLapFramesAsync(sessionId, lapNumber, framesToSave, trackOutline,
                    lapMetadataMask));
        }
        _logger.LogInformation(
            $"[SessionRecorder] Lap {lap.LapNumber} closed — {lap.LapTimeMs}ms | Valid: {lap.IsValid} | Fuel used: {lap.FuelConsumed:F2}L");

        // The next lap starts at the frame that closed this one.
        ResetLapAccumulators(frame);
    }

    /// <summary>Times a lap still open at session end from the current lap timer, when the car finished
    /// or is at the line. Derives the missing sectors from that time.</summary>
    private bool TryCompleteForceClosedLap(TelemetryFrame frame, int sectorCount,
        ref int s1, ref int s2, ref int s3, out int lapTimeMs, out bool isValid)
    {
        // The out values are set first, so every false return leaves lap time 0 and an invalid
        // lap.
        lapTimeMs = 0;
        isValid = false;
        if (_current is null) return false;
        // No trailing lap once the race distance is reached.
        if (frame.NumberOfLaps > 0 && _current.CompletedLaps.Count >= frame.NumberOfLaps) return false;

        var finished = IsTerminalResultStatus(frame.ResultStatus);
        // The car must have a terminal result status or be within the last 5 percent of the lap.
        if (!(finished || frame.NormalizedCarPosition >= 0.95f)) return false;

        // With three sectors and S1 or S2 missing, a running lap clock is required.
        if (sectorCount >= 3 && (s1 <= 0 || s2 <= 0) && frame.CurrentLapTimeMs <= 0) return false;

        // The running clock is preferred, with the last lap time as the fallback; the time must be
        // positive and at least the known sectors.
        var timer = frame.CurrentLapTimeMs > 0 ? frame.CurrentLapTimeMs : frame.LastLapTimeMs;
        if (timer <= 0) return false;
        if (s1 > 0 && timer < s1) return false;
        if (sectorCount >= 2 && s1 > 0 && s2 > 0 && timer < s1 + s2) return false;

        lapTimeMs = timer;
        // A terminal result makes the lap valid even if the frame flags it invalid.
        isValid = frame.IsValidLap | finished;
        // For example, 3 sectors, S1 30000, S2 31000 and a clock of 94000 give a 94000 ms lap with
        // S3 33000.
        if (frame.SimulatorId != SimulatorId.AMS2 && sectorCount == 1)
        {
            s1 = lapTimeMs;
            s2 = 0;
            s3 = 0;
        }
        else if (sectorCount == 2 && s1 > 0 && s2 <= 0)
        {
            s2 = Math.Max(0, lapTimeMs - s1);
            s3 = 0;
        }
        else if (sectorCount >= 3 && s1 > 0 && s2 > 0 && s3 <= 0)
        {
            s3 = Math.Max(0, lapTimeMs - (s1 + s2));
        }
        return true;
    }

    /// <summary>
    /// Statuses 3 through 7 inclusive count as terminal, both here and when fixing the player's lap
    /// count.
    /// </summary>
    private static bool IsTerminalResultStatus(int status) => status >= 3 && status <= 7;

    /// <summary>Deep copy through the checkpoint serializer, so later laps cannot change it.</summary>
    private static CreateSessionRequest FreezeRequest(CreateSessionRequest request) =>
        JsonSerializer.Deserialize<CreateSessionRequest>(
            JsonSerializer.Serialize(request, LapTelemetryStore.CheckpointJson),
            LapTelemetryStore.CheckpointJson)!;

    private CreateSessionRequest BuildRequest(DateTime endedAt)
    {
        // Requires an open session; it reads every field of _current.
        var ctx = _current!;
        // FinalPosition prefers the last positive position over the best one; TotalCars prefers
        // the peak seen over the last frame's count.
        var request = new CreateSessionRequest
        {
            ClientSessionId = ctx.SessionId,
            SimulatorId = string.IsNullOrEmpty(ctx.SimulatorId) ? "Unknown" : ctx.SimulatorId,
            Capture = CloneCapture(ctx.Capture),
            SessionType = ctx.SessionType,
            TrackName = ctx.TrackName,
            CarModel = ctx.CarModel,
            PlayerName = ctx.PlayerName,
            PlayerNick = ctx.PlayerNick,
            TyreCompound = ctx.TyreCompound,
            TotalLaps = ctx.CompletedLaps.Count,
            BestLapTimeMs = ctx.BestLapTimeMs,
            FinalPosition = ctx.LastKnownPosition > 0 ? ctx.LastKnownPosition : ctx.BestPosition,
            TotalCars = ctx.PeakCars > 0 ? ctx.PeakCars : ctx.LastFrame?.NumberOfCars ?? 0,
            PenaltiesEnabled = ctx.PenaltiesEnabled,
            AidFuelRate = ctx.AidFuelRate,
            AidTyreRate = ctx.AidTyreRate,
            AidMechanicalDamage = ctx.AidMechanicalDamage,
            AidTyreBlankets = ctx.AidTyreBlankets,
            AidStabilityControl = ctx.AidStabilityControl,
            AidAutoClutch = ctx.AidAutoClutch,
            AidAutoBlip = ctx.AidAutoBlip,
            StartedAt = ctx.StartedAt,
            EndedAt = endedAt,
            Laps = ctx.CompletedLaps.ToList(),
            Participants = BuildParticipants(ctx),
            Setup = ResolveSetup(ctx)
        };
        // A resolved setup is also wrapped into the Setups list.
        if (request.Setup is not null)
            request.Setups.Add(SessionSetupJson.WrapAuto(request.Setup));

        // AMS2 overrides several fields from the last frame; the environment is attached here only
        // when it carries electric-energy or season-pack data and AMS2 did not set it.
        ApplyAms2SessionAids(request, ctx);
        if (request.Environment is null
            && (ctx.Environment.HasElectricEnergy || ctx.Environment.IsSeasonPack2026))
            request.Environment = ctx.Environment;

        ApplyLmuSession(request, ctx);
        return request;
    }

    private void NoteField(TelemetryFrame frame)
    {
        if (_current is null) return;

        // A non-positive car count falls back to the player plus the listed rivals; for example,
        // no count and 11 rivals gives 12. The peak only grows.
        var cars = frame.NumberOfCars;
        if (cars <= 0) cars = 1 + (frame.Rivals?.Count ?? 0);
        if (cars > _current.PeakCars) _current.PeakCars = cars;

        UpsertPlayer(frame);
        if (frame.SimulatorId == SimulatorId.LeMansUltimate)
            RetireReusedLmuSlots(frame);

        if (frame.Rivals is null) return;
        foreach (var rival in frame.Rivals)
        {
            // The player is skipped by flag or by a car index or car id equal to the player's id.
            if (rival.IsPlayer || rival.CarIndex == frame.PlayerCarID || rival.CarId == frame.PlayerCarID) continue;
            UpsertRival(rival);
            SampleRivalLap(rival);
        }
    }

    private void UpsertPlayer(TelemetryFrame frame)
    {
        var carId = frame.PlayerCarID;
        // The player's entry is keyed by PlayerCarID and created on first sight.
        if (!_current!.Field.TryGetValue(carId, out var player))
        {
            player = new SessionParticipantDto { CarIndex = carId, CarId = carId, IsPlayer = true };
            _current.Field[carId] = player;
        }

        // A name is preferred; a nick only fills an empty name.
        if (!string.IsNullOrWhiteSpace(frame.PlayerName))
            player.Name = frame.PlayerName.Trim();
        else if (!string.IsNullOrWhiteSpace(frame.PlayerNick) && string.IsNullOrWhiteSpace(player.Name))
            player.Name = frame.PlayerNick.Trim();

        if (!string.IsNullOrWhiteSpace(frame.CarModel)) player.CarModel = frame.CarModel;
        if (frame.Lmu is not null && frame.Lmu.VehFilename.Length > 0) player.VehFilename = frame.Lmu.VehFilename;
        if (frame.Position > 0) player.LeaderboardPosition = frame.Position;
        // World position is updated only when X or Z is non-zero, so an all-zero frame keeps the
        // last position.
        if (frame.CarWorldX != 0f || frame.CarWorldZ != 0f)
        {
            player.WorldX = frame.CarWorldX;
            player.WorldY = frame.CarWorldY;
            player.WorldZ = frame.CarWorldZ;
        }
        if (frame.DistanceTraveled > 0f) player.LapDistanceMeters = frame.DistanceTraveled;
        if (frame.LastLapTimeMs > 0) player.LastLapTimeMs = frame.LastLapTimeMs;

        // The frame's best lap is used, with the last lap as the fallback; the smaller positive
        // time wins.
        var best = frame.BestLapTimeMs > 0 ? frame.BestLapTimeMs : frame.LastLapTimeMs;
        if (best > 0 && (player.BestLapTimeMs == 0 || best < player.BestLapTimeMs))
            player.BestLapTimeMs = best;

        var laps = frame.CompletedLaps > 0 ? frame.CompletedLaps : frame.LapCount;
        if (laps <= 0) return;
        // A finished result or the full race distance is final; otherwise the count only grows.
        if (IsTerminalResultStatus(frame.ResultStatus) || (frame.NumberOfLaps > 0 && laps == frame.NumberOfLaps))
            player.LapsCompleted = laps;
        else if (laps > player.LapsCompleted)
            player.LapsCompleted = laps;
    }

    private void UpsertRival(RivalEntry rival)
    {
        // A rival seen for the first time is created from its entry; later sightings are merged
        // into it.
        if (!_current!.Field.TryGetValue(rival.CarIndex, out var participant))
        {
            _current.Field[rival.CarIndex] = SessionParticipantDto.FromRival(rival);
            return;
        }
        SessionGrid.MergeRivalInto(participant, rival);
    }

    private void SampleRivalLap(RivalEntry rival)
    {
        if (!_current!.RivalLaps.TryGetValue(rival.CarIndex, out var sampler))
        {
            sampler = new RivalLapSampler { CarIndex = rival.CarIndex };
            _current.RivalLaps[rival.CarIndex] = sampler;
        }

        // A changed official lap time closes the rival's lap.
        if (rival.LastLapTimeMs > 0 && rival.LastLapTimeMs != sampler.LastPublishedLapMs)
        {
            if (sampler.LastPublishedLapMs != 0 || sampler.Current.Count >= 8)
                sampler.CloseLap(rival.LastLapTimeMs, rival.IsLapInvalidated);
            sampler.LastPublishedLapMs = rival.LastLapTimeMs;
        }

        // A lap count increase without a published time drops the partial trace.
        if (rival.LapsCompleted > sampler.LapsCompleted)
        {
            sampler.LapsCompleted = rival.LapsCompleted;
            if (sampler.Current.Count > 0 && rival.LastLapTimeMs <= 0)
                sampler.ResetCurrent();
        }

        var distance = rival.LapDistanceMeters;
        // A drop of more than 80 m after 80 m travelled starts a new trace; for example, 4200 m
        // followed by 30 m resets.
        if (sampler.LastDistance > 80f && distance + 80f < sampler.LastDistance)
            sampler.ResetCurrent();

        // Slow or near-start samples are skipped; points are spaced at least SampleEveryMeters
        // apart and capped at MaxPoints.
        if (rival.SpeedKmh < 15f || distance < 1f) return;
        if (sampler.Current.Count >= RivalLapSampler.MaxPoints) return;
        if (sampler.Current.Count > 0 && distance - sampler.LastDistance < RivalLapSampler.SampleEveryMeters) return;

        sampler.Current.Add(new RivalTracePoint
        {
            DistanceMeters = distance,
            SpeedKmh = rival.SpeedKmh,
            CurrentLapTimeMs = RivalLapTimeMs(rival, sampler)
        });
        sampler.LastDistance = distance;
    }

    private static int RivalLapTimeMs(RivalEntry rival, RivalLapSampler sampler)
    {
        // A published clock is used, clamped at zero.
        if (rival.CurrentLapTimeMs is int clock) return Math.Max(0, clock);

        // Without a published clock the lap is timed by span since its start.
        if (!sampler.ClockFromLine && sampler.Current.Count == 0)
        {
            sampler.LapStartUtc = DateTime.UtcNow;
            return 0;
        }
        return (int)Math.Max(0d, (DateTime.UtcNow - sampler.LapStartUtc).TotalMilliseconds);
    }

    private static List<SessionParticipantDto> BuildParticipants(SessionContext ctx)
    {
        // For LMU the rival book is merged into the field first.
        if (ctx.SimulatorId == "LeMansUltimate")
            ctx.LmuBook?.MergeInto(ctx.Field);

        // Sampler data is copied only to rivals present in the field; a best trace needs at least
        // 8 points, and the smaller best lap wins.
        foreach (var (carIndex, sampler) in ctx.RivalLaps)
        {
            if (!ctx.Field.TryGetValue(carIndex, out var participant)) continue;
            if (sampler.LapTimes.Count > 0) participant.LapTimesMs = new List<int>(sampler.LapTimes);
            if (sampler.Best.Count >= 8) participant.BestLapTrace = sampler.Best;
            if (sampler.BestLapTimeMs > 0
                && (participant.BestLapTimeMs == 0 || sampler.BestLapTimeMs < participant.BestLapTimeMs))
                participant.BestLapTimeMs = sampler.BestLapTimeMs;
        }

        ApplyPlayerSessionTimes(ctx);

        // Cars with a position come first in position order; cars without one follow, ordered by
        // car index.
        var participants = ctx.Field.Values
            .OrderBy(p => p.LeaderboardPosition > 0 ? p.LeaderboardPosition : int.MaxValue)
            .ThenBy(p => p.CarIndex)
            .ToList();

        // Retired LMU records are appended when not already in the list.
        if (ctx.SimulatorId == "LeMansUltimate" && ctx.LmuBook is not null)
        {
            foreach (var retired in ctx.LmuBook.Retired)
            {
                if (!participants.Contains(retired)) participants.Add(retired);
            }
        }

        // An empty field falls back to the context's Participants list.
        return participants.Count == 0 && ctx.Participants.Count > 0 ? ctx.Participants : participants;
    }

    private static void ApplyPlayerSessionTimes(SessionContext ctx)
    {
        var player = ctx.Field.Values.FirstOrDefault(p => p.IsPlayer);
        if (player is null) return;

        if (ctx.BestLapTimeMs > 0 && (player.BestLapTimeMs == 0 || ctx.BestLapTimeMs < player.BestLapTimeMs))
            player.BestLapTimeMs = ctx.BestLapTimeMs;

        // Best sectors are the minimum positive value of each sector across timed laps, so they
        // can come from different laps.
        int bestS1 = 0, bestS2 = 0, bestS3 = 0, lastLapMs = 0, timedLaps = 0;
        foreach (var lap in ctx.CompletedLaps)
        {
            if (lap.LapTimeMs <= 0) continue;
            timedLaps++;
            lastLapMs = lap.LapTimeMs;
            if (lap.S1Ms > 0 && (bestS1 == 0 || lap.S1Ms < bestS1)) bestS1 = lap.S1Ms;
            if (lap.S2Ms > 0 && (bestS2 == 0 || lap.S2Ms < bestS2)) bestS2 = lap.S2Ms;
            if (lap.S3Ms > 0 && (bestS3 == 0 || lap.S3Ms < bestS3)) bestS3 = lap.S3Ms;
        }

        if (lastLapMs > 0) player.LastLapTimeMs = lastLapMs;
        if (bestS1 > 0) player.BestSector1Ms = bestS1;
        if (bestS2 > 0) player.BestSector2Ms = bestS2;
        if (bestS3 > 0) player.BestSector3Ms = bestS3;
        // The player's lap count is raised to the number of timed laps, never lowered.
        if (timedLaps > player.LapsCompleted) player.LapsCompleted = timedLaps;
    }

    private void NoteElectricEnergy(TelemetryFrame frame)
    {
        if (_current is null || !ElectricEnergy.FrameHasStore(frame)) return;

        var environment = _current.Environment;
        environment.HasElectricEnergy = true;
        // BoostAmount keeps the highest charge seen.
        var charge = ElectricEnergy.Charge01(frame);
        if (charge > environment.BoostAmount) environment.BoostAmount = charge;

        // An ERS level takes precedence; the method returns before the KERS check.
        if (frame.ErsPowerLevel > 0)
        {
            environment.HasErs = true;
            environment.ErsMode = frame.ErsPowerLevel;
            environment.ErsAuto = frame.ErsIsCharging;
            return;
        }

        if (frame.KersCharge > 0.01f || frame.KersInput > 0f || frame.KersCurrentKJ > 0.01f)
            environment.HasBoost = true;
    }

    private void NoteLmu(TelemetryFrame frame)
    {
        if (_current is null || frame.SimulatorId != SimulatorId.LeMansUltimate) return;

        // The vehicle entry follows the latest non-blank value.
        if (!string.IsNullOrWhiteSpace(frame.VehicleEntry))
            _current.VehicleEntry = frame.VehicleEntry.Trim();

        var lmu = frame.Lmu;
        if (lmu is null) return;

        // Each flag becomes true once a non-zero value is seen and never resets.
        if (lmu.VirtualEnergy != 0f) _current.LmuVeSeen = true;
        if (lmu.StateOfCharge != 0f) _current.LmuSocSeen = true;
        if (lmu.BatteryChargeFraction != 0f) _current.LmuBatSeen = true;
        if (lmu.Garage is not null) _current.LmuGarage = lmu.Garage;
        if (lmu.ScoringRows is { Count: > 0 })
            _current.LmuScoring.AddRange(lmu.ScoringRows);

        // Garage entries are drained on every LMU frame and handed to LmuLapStore without
        // awaiting, outside the session's persistence batch.
        var garageEntries = LmuGarageInbox.Drain();
        if (garageEntries.Count > 0)
            LmuLapStore.AppendGarageAsync(_current.SessionId, garageEntries);

        _current.LmuBook?.Observe(frame, _current.SessionId);
    }

    /// <summary>LMU reuses a slot for a new car: the previous car's record is retired with its lap data.</summary>
    private void RetireReusedLmuSlots(TelemetryFrame frame)
    {
        if (_current?.LmuBook is null || frame.Lmu?.Field is null) return;

        foreach (var car in frame.Lmu.Field)
        {
            // The player and unchanged slots are skipped; TakeReusedSlot returns the record to
            // retire.
            if (car.IsPlayer || !_current.LmuBook.TakeReusedSlot(car, out var retired)) continue;

            // The previous car's lap data moves to the retired record, and its rival sampler is
            // dropped so the new car's laps start fresh.
            if (_current.Field.Remove(car.Slot, out var previous))
            {
                retired.BestLapTrace = previous.BestLapTrace;
                retired.LapTimesMs = previous.LapTimesMs;
                if (previous.BestLapTimeMs > 0) retired.BestLapTimeMs = previous.BestLapTimeMs;
                if (previous.LastLapTimeMs > 0) retired.LastLapTimeMs = previous.LastLapTimeMs;
                if (previous.CarId != 0) retired.CarId = previous.CarId;
            }
            _current.RivalLaps.Remove(car.Slot);
        }
    }

    private void ApplyLmuLap(LapDto lap, TelemetryFrame frame, LapAccumulator acc)
    {
        if (frame.SimulatorId != SimulatorId.LeMansUltimate || frame.Lmu is null || _current is null) return;

        var lmu = frame.Lmu;
        // Each value pair gives start, remaining and start minus remaining for virtual energy,
        // state of charge and battery fraction.
        lap.VirtualEnergyAtStart = acc.LmuVeStart;
        lap.VirtualEnergyRemaining = lmu.VirtualEnergy;
        lap.VirtualEnergyConsumed = acc.LmuVeStart - lmu.VirtualEnergy;
        lap.StateOfChargeAtStart = acc.LmuSocStart;
        lap.StateOfChargeRemaining = lmu.StateOfCharge;
        lap.StateOfChargeDelta = acc.LmuSocStart - lmu.StateOfCharge;
        lap.BatteryFractionAtStart = acc.LmuBatStart;
        lap.BatteryFractionRemaining = lmu.BatteryChargeFraction;
        lap.BatteryFractionConsumed = acc.LmuBatStart - lmu.BatteryChargeFraction;

        var samples = acc.LmuSamples.ToList();
        // Samples are copied and written without awaiting, outside the persistence batch.
        LmuLapStore.WritePlayerLapAsync(_current.SessionId, lap.SequenceIndex, lap.LapNumber, samples);
    }

    private void ApplyLmuSession(CreateSessionRequest request, SessionContext ctx)
    {
        if (ctx.SimulatorId != "LeMansUltimate") return;

        request.Lmu = new LmuSessionCard
        {
            VirtualEnergySeen = ctx.LmuVeSeen,
            StateOfChargeSeen = ctx.LmuSocSeen,
            BatteryFractionSeen = ctx.LmuBatSeen,
            Garage = ctx.LmuGarage
        };

        // Scoring rows are handed off and cleared, so a later BuildRequest does not write the same
        // rows again.
        if (ctx.LmuScoring.Count == 0) return;
        var rows = ctx.LmuScoring.ToList();
        ctx.LmuScoring.Clear();
        LmuLapStore.WriteScoringAsync(ctx.SessionId, rows);
    }

    private void NoteSeasonPack2026(TelemetryFrame frame)
    {
        if (_current is null || !frame.IsSeasonPack2026) return;
        _current.Environment.IsSeasonPack2026 = true;
    }

    private void NoteAms2Environment(TelemetryFrame frame)
    {
        if (_current is null || frame.SimulatorId != SimulatorId.AMS2) return;

        var environment = _current.Environment;
        // AMS2 values are stored in the session's Aid* fields as assigned here (AirTemp, RoadTemp,
        // Abs, Tc); ApplyAms2SessionAids reads them back the same way.
        if (frame.AirTemp > 0.5f) _current.AidFuelRate = frame.AirTemp;
        if (frame.RoadTemp > 0.5f) _current.AidTyreRate = frame.RoadTemp;
        // A negative Abs or Tc is treated as absent; zero and above marks it present.
        if (frame.Abs >= 0f)
        {
            environment.HasAbs = true;
            _current.AidMechanicalDamage = frame.Abs;
        }
        if (frame.Tc >= 0f)
        {
            environment.HasTc = true;
            _current.AidStabilityControl = frame.Tc;
        }
        // Once set, the flag stays true for the session.
        if (frame.RainDensity > 0.02f || frame.AidTyreBlankets || LooksWetCompound(frame.TyreCompound))
            _current.AidTyreBlankets = true;
        if (frame.DrsInstalled || frame.AidAutoClutch) _current.AidAutoClutch = true;
        if (frame.AidAutoBlip) _current.AidAutoBlip = true;
        if (!string.IsNullOrWhiteSpace(frame.TyreCompound)) _current.TyreCompound = frame.TyreCompound;
        if (!string.IsNullOrWhiteSpace(frame.PlayerNick)) _current.PlayerNick = frame.PlayerNick;

        if (frame.AirDensity > 0f) environment.WindSpeed = frame.AirDensity;
        if (frame.Ballast > 0f) environment.CloudBrightness = frame.Ballast;
        // Rain density keeps the highest value seen.
        if (frame.RainDensity > environment.RainDensity) environment.RainDensity = frame.RainDensity;
        if (frame.BrakeBias > 0f) environment.BrakeBias = frame.BrakeBias;
        if (frame.FrontWing != 0f)
        {
            environment.FrontWing = frame.FrontWing;
            environment.HasWings = true;
        }
        if (frame.RearWing != 0f)
        {
            environment.RearWing = frame.RearWing;
            environment.HasWings = true;
        }
        if (frame.MaxFuelLiters > 0f) environment.FuelCapacity = frame.MaxFuelLiters;
        if (frame.ScheduledSessionMinutes > 0f) environment.ScheduledMinutes = frame.ScheduledSessionMinutes;
        if (frame.NumberOfLaps > 0) environment.ScheduledLaps = frame.NumberOfLaps;
        if (frame.AdditionalLaps > 0) environment.AdditionalLaps = frame.AdditionalLaps;
        if (frame.ErsPowerLevel > 0)
        {
            environment.HasErs = true;
            environment.ErsMode = frame.ErsPowerLevel;
            environment.ErsAuto = frame.ErsIsCharging;
        }
        if (frame.DrsInstalled) environment.HasDrs = true;
        if (frame.TurboBoost >= 0f) environment.HasTurbo = true;
        // A boost is flagged only when no ERS level was seen on this frame or earlier.
        if (frame.KersCharge > 0.01f || frame.KersInput > 0f)
        {
            environment.BoostAmount = frame.KersCharge;
            if (frame.ErsPowerLevel <= 0 && !environment.HasErs)
                environment.HasBoost = true;
        }
    }

    private void NoteAcConditions(TelemetryFrame frame)
    {
        // Only AC frames with condition data are observed.
        if (_current is null || frame.SimulatorId != SimulatorId.AssettoCorsa || frame.AcConditions is null) return;
        _current.AcConditions.Observe(frame.AcConditions);
    }

    private static void ApplyAms2SessionAids(CreateSessionRequest request, SessionContext ctx)
    {
        var last = ctx.LastFrame;
        // Applies only when the last frame is AMS2.
        if (last is null || last.SimulatorId != SimulatorId.AMS2) return;

        // Stored positive values win; otherwise the last frame's value is used.
        request.AidFuelRate = PreferPositive(ctx.AidFuelRate, last.AirTemp);
        request.AidTyreRate = PreferPositive(ctx.AidTyreRate, last.RoadTemp);
        request.AidTyreBlankets = ctx.AidTyreBlankets || last.AidTyreBlankets || last.RainDensity > 0.02f
            || LooksWetCompound(ctx.TyreCompound) || LooksWetCompound(last.TyreCompound);
        request.AidAutoClutch = ctx.AidAutoClutch || last.DrsInstalled;
        request.AidAutoBlip = ctx.AidAutoBlip || last.AidAutoBlip;
        // Penalties are always reported as disabled for AMS2.
        request.PenaltiesEnabled = false;

        if (!string.IsNullOrWhiteSpace(ctx.TyreCompound))
            request.TyreCompound = ctx.TyreCompound;
        else if (!string.IsNullOrWhiteSpace(last.TyreCompound))
            request.TyreCompound = last.TyreCompound;
        if (!string.IsNullOrWhiteSpace(ctx.PlayerNick))
            request.PlayerNick = ctx.PlayerNick;

        var environment = ctx.Environment;
        // The request takes the context's environment object itself, and the flags below are set
        // on it.
        request.Environment = environment;
        environment.HasDrs = environment.HasDrs || request.AidAutoClutch || last.DrsInstalled;
        if (environment.HasAbs || last.Abs >= 0f)
        {
            environment.HasAbs = true;
            request.AidMechanicalDamage = environment.HasAbs ? ctx.AidMechanicalDamage : last.Abs;
        }
        if (environment.HasTc || last.Tc >= 0f)
        {
            environment.HasTc = true;
            request.AidStabilityControl = environment.HasTc ? ctx.AidStabilityControl : last.Tc;
        }
        if (environment.HasWings || last.FrontWing != 0f || last.RearWing != 0f)
            environment.HasWings = true;
        if (last.ErsPowerLevel > 0)
        {
            environment.HasErs = true;
            environment.ErsMode = last.ErsPowerLevel;
            environment.ErsAuto = last.ErsIsCharging;
        }
        if (last.TurboBoost >= 0f) environment.HasTurbo = true;
        if (last.KersCharge > 0.01f || last.KersInput > 0f)
        {
            environment.BoostAmount = last.KersCharge;
            if (!environment.HasErs && last.ErsPowerLevel <= 0)
                environment.HasBoost = true;
        }
        // Electric energy is flagged if ERS or boost was seen.
        environment.HasElectricEnergy = environment.HasElectricEnergy || environment.HasErs || environment.HasBoost;
    }

    private void NoteSessionSetup(TelemetryFrame frame)
    {
        if (_current is null || frame.SimulatorId != SimulatorId.AMS2) return;
        // A frame with no brake bias, no ABS value and no compound carries no setup data.
        if (frame.BrakeBias <= 0f && frame.Abs < 0f && string.IsNullOrWhiteSpace(frame.TyreCompound)) return;
        // Prefer a frame taken on track over one taken standing still.
        if (frame.SpeedKmh < 8f && _current.SetupFrame is not null) return;
        // The last moving frame with setup data wins; a frame under 8 km/h only fills an empty
        // slot.
        _current.SetupFrame = frame;
    }

    private static SetupSnapshot? ResolveSetup(SessionContext ctx)
    {
        if (ctx.SimulatorId == "LeMansUltimate")
        {
            // The garage read must be no older than two minutes before the session start.
            var garageUtc = LmuGarageClient.LastPlayerGarageUtc;
            // A garage read from before this session does not describe its setup.
            if (garageUtc == default || garageUtc < ctx.StartedAt.ToUniversalTime().AddMinutes(-2))
                return null;

            var garageJson = LmuGarageClient.LastPlayerGarageJson;
            var fromGarage = SessionSetupCapture.FromLmuPlayerGarage(garageJson);

            string? setupName = null;
            // The setup name comes from the working-setup trace when one can be read.
            if (LmuWorkingSetup.TryReadTrace(out var trace))
                setupName = LmuSetupLog.LatestPlayerSetup(trace, ctx.VehicleEntry, ctx.TrackName);

            SetupSnapshot? fromWorkingFile = null;
            // The working file is used only when it describes the same setup as the garage;
            // otherwise the garage snapshot is used.
            if (LmuWorkingSetup.TryReadWorkingText(out var workingText)
                && LmuSetupRangeStore.DescribesSameSetup(workingText, garageJson))
                fromWorkingFile = SessionSetupCapture.FromLmuWorkingFile(workingText, setupName);

            var setup = fromWorkingFile ?? fromGarage;
            if (setup is null) return null;
            if (!string.IsNullOrWhiteSpace(setupName)) setup.SetupName = setupName;
            return setup;
        }

        // Other simulators capture from the chosen setup frame, or the last frame when none was
        // chosen.
        var frame = ctx.SetupFrame ?? ctx.LastFrame;
        return frame is null ? null : SessionSetupCapture.TryCapture(frame, ctx.StartedAt);
    }

    /// <summary>
    /// The preferred value is trimmed; the fallback is returned as is, and null becomes empty.
    /// </summary>
    private static string FirstNonEmpty(string? preferred, string? fallback) =>
        !string.IsNullOrWhiteSpace(preferred) ? preferred.Trim() : fallback ?? string.Empty;

    /// <summary>
    /// For example, (0, 22.5) gives 22.5, and (0, -1) gives 0.
    /// </summary>
    private static float PreferPositive(float preferred, float fallback)
    {
        if (preferred > 0f) return preferred;
        if (fallback > 0f) return fallback;
        return preferred;
    }

    /// <summary>
    /// Case-insensitive substring match; "Soft Wet" matches and "Slick" does not.
    /// </summary>
    private static bool LooksWetCompound(string? compound)
    {
        if (string.IsNullOrWhiteSpace(compound)) return false;
        var name = compound.Trim();
        return name.Contains("wet", StringComparison.OrdinalIgnoreCase)
            || name.Contains("rain", StringComparison.OrdinalIgnoreCase)
            || name.Contains("lluvia", StringComparison.OrdinalIgnoreCase)
            || name.Contains("intermedio", StringComparison.OrdinalIgnoreCase)
            || name.Contains("intermediate", StringComparison.OrdinalIgnoreCase)
            || name.Contains("monsoon", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>AC capture when no handshake metadata arrived: shared memory only.</summary>
    private static SessionCaptureDto ReducedAcCapture() => new()
    {
        CaptureProfile = "reduced",
        Schema = "ac-shm-v1",
        HandshakeConfirmed = false,
        PresentSignals = new List<string> { "ac.shared_memory" },
        MissingSignals = new List<string> { "csp.handshake" },
        Gaps = new List<string> { "csp_handshake_not_observed" }
    };

    /// <summary>
    /// Lists and dictionaries are copied into new ones (dictionaries with ordinal comparers), so
    /// edits to the copy do not reach the source.
    /// </summary>
    private static SessionCaptureDto? CloneCapture(SessionCaptureDto? value) =>
        value is null
            ? null
            : new SessionCaptureDto
            {
                CaptureProfile = value.CaptureProfile,
                LapSplineLengthMeters = value.LapSplineLengthMeters,
                NativeFuelCapacityLiters = value.NativeFuelCapacityLiters,
                Schema = value.Schema,
                HandshakeConfirmed = value.HandshakeConfirmed,
                PresentSignals = value.PresentSignals.ToList(),
                MissingSignals = value.MissingSignals.ToList(),
                SourceEpochIds = value.SourceEpochIds.ToList(),
                Gaps = value.Gaps.ToList(),
                ContentFingerprints = value.ContentFingerprints is null
                    ? null
                    : new Dictionary<string, string>(value.ContentFingerprints, StringComparer.Ordinal),
                SoftwareVersions = value.SoftwareVersions is null
                    ? null
                    : new Dictionary<string, string>(value.SoftwareVersions, StringComparer.Ordinal)
            };

    /// <summary>
    /// Compares the JSON forms, so list order matters and two nulls are equal.
    /// </summary>
    private static bool CaptureEquals(SessionCaptureDto? left, SessionCaptureDto? right) =>
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    private sealed class SessionContext
    {
        /// <summary>
        /// Batch of this session's local writes; set at start and shared with the pump.
        /// </summary>
        public PersistenceBatch? Persistence { get; set; }
        public int IncompleteSegmentsQueued { get; set; }
        /// <summary>
        /// The recorder's own id; for PISTA, SessionInstanceId holds the selection id in "N" format
        /// instead.
        /// </summary>
        public Guid SessionId { get; set; }
        public string SessionInstanceId { get; set; } = string.Empty;
        public string SimulatorId { get; set; } = string.Empty;
        public SessionCaptureDto? Capture { get; set; }

        public string TrackName { get; set; } = string.Empty;
        public string CarModel { get; set; } = string.Empty;
        public string VehicleEntry { get; set; } = string.Empty;
        public string SessionType { get; set; } = string.Empty;
        public string PlayerName { get; set; } = string.Empty;
        public string PlayerNick { get; set; } = string.Empty;
        public string TyreCompound { get; set; } = string.Empty;
        public DateTime StartedAt { get; set; }
        public bool PenaltiesEnabled { get; set; }
        public float AidFuelRate { get; set; }
        public float AidTyreRate { get; set; }
        public float AidMechanicalDamage { get; set; }
        public bool AidTyreBlankets { get; set; }
        public float AidStabilityControl { get; set; }
        public bool AidAutoClutch { get; set; }
        public bool AidAutoBlip { get; set; }
        /// <summary>
        /// AMS2 frame chosen by NoteSessionSetup as the setup source.
        /// </summary>
        public TelemetryFrame? SetupFrame { get; set; }
        public SessionEnvironmentDto Environment { get; } = new();
        public AcConditionSessionAccumulator AcConditions { get; } = new();
        /// <summary>
        /// AC only: true once the first timed lap of a segment has begun; segment resets clear it.
        /// </summary>
        public bool AcTimedLapStarted { get; set; }
        /// <summary>
        /// Overwritten at session start with the frame's lap count.
        /// </summary>
        public int LastKnownLapCount { get; set; } = -1;
        public int LastKnownPosition { get; set; }
        public int BestPosition { get; set; }
        public int BestLapTimeMs { get; set; }
        public int PeakCars { get; set; }
        public TelemetryFrame? LastFrame { get; set; }

        /// <summary>
        /// Keyed by car index (LMU slot); the player is keyed by PlayerCarID.
        /// </summary>
        public Dictionary<int, SessionParticipantDto> Field { get; } = new();
        public Dictionary<int, RivalLapSampler> RivalLaps { get; } = new();
        /// <summary>
        /// Fallback returned by BuildParticipants when the field is empty.
        /// </summary>
        public List<SessionParticipantDto> Participants { get; set; } = new();
        public List<LapDto> CompletedLaps { get; set; } = new();

        public LapAccumulator Lap { get; } = new();
        public LmuRivalBook? LmuBook { get; set; }
        public bool LmuVeSeen { get; set; }
        public bool LmuSocSeen { get; set; }
        public bool LmuBatSeen { get; set; }
        public LmuGarageSnapshot? LmuGarage { get; set; }
        public List<LmuScoringRow> LmuScoring { get; } = new();
    }

    /// <summary>Aggregate identity of a finalized simulator session (local safety net; wire ids
    /// are <see cref="TelemetryFrame.SessionInstanceId"/>).</summary>
    private readonly record struct SessionFingerprint(
        string SessionInstanceId,
        string TrackName,
        string CarModel,
        string SessionType,
        int TotalLaps,
        DateTime EndedAt);

    /// <summary>
    /// One rival's lap trace, sampled from the car itself. A point every
    /// 10 m travelled, at most 700 points. Kept entirely
    /// separate from the player's lap accumulator.
    /// </summary>
    private sealed class RivalLapSampler
    {
        public const float SampleEveryMeters = 10f;
        public const int MaxPoints = 700;

        public int CarIndex { get; set; }
        public float LastDistance { get; set; }
        // Official lap clock: close on change, not on distance alone.
        public int LastPublishedLapMs { get; set; }
        /// <summary>
        /// Highest lap count seen for this rival; an increase without a published time drops the
        /// trace.
        /// </summary>
        public int LapsCompleted { get; set; }
        // True once a lap has been started at the line; before that, a rival without a published clock
        // is timed from its first sample.
        public bool ClockFromLine { get; set; }
        public int BestLapTimeMs { get; set; }
        public List<RivalTracePoint> Current { get; } = new();
        /// <summary>
        /// Copy of the trace of the best valid lap, replaced only by a faster one.
        /// </summary>
        public List<RivalTracePoint> Best { get; set; } = new();
        public DateTime LapStartUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Every positive official time, invalidated laps included.
        /// </summary>
        public List<int> LapTimes { get; } = new();

        public void CloseLap(int officialMs, bool invalidated)
        {
            if (officialMs > 0) LapTimes.Add(officialMs);
            // For example, a valid 92000 ms lap with 120 points beats a stored 93000 ms and copies
            // its trace; an invalidated or shorter-traced lap is only added to LapTimes.
            if (!invalidated && officialMs > 0 && Current.Count >= 8
                && (BestLapTimeMs == 0 || officialMs < BestLapTimeMs))
            {
                BestLapTimeMs = officialMs;
                Best = new List<RivalTracePoint>(Current);
            }
            ResetCurrent();
        }

        public void ResetCurrent()
        {
            Current.Clear();
            LastDistance = 0f;
            LapStartUtc = DateTime.UtcNow;
            // After the first reset the rival's time is measured from this reset, not from its
            // first sample.
            ClockFromLine = true;
        }
    }
}
