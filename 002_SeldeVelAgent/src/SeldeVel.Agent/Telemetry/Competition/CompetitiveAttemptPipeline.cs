/*
 * Collects lap evidence for one competitive attempt and turns matched laps into committed, durable
 * candidates. Producers offer CSP observations, shared-memory lap transitions, closed lap
 * captures, segment boundaries and continuity breaks into a bounded channel, and one background
 * loop handles them one at a time under a semaphore. A lap is committed only after the correlator
 * pairs it with a closed capture that has the same lap time and provider lap count, and after it
 * passes eligibility, timing and assembly checks; each commit then registers a candidate and asks
 * the submission queue to enqueue the next one. StartAsync must run before anything is consumed,
 * and DrainAsync uses a barrier item to wait for all earlier work; exit, close and revoke combine
 * draining with lifecycle decisions.
 */
using System.Text.Json;
using System.Threading.Channels;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.Telemetry.Coverage;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>Bounded, non-blocking, single-reader orchestration for one attempt's evidence.</summary>
public sealed class CompetitiveAttemptPipeline : IAsyncDisposable
{
    private readonly CompetitiveAttemptPipelineOptions _options;
    private readonly LapTelemetryStore _store;
    /// <summary>
    /// Opens a new outbox connection for each enqueue; EnqueueNextAsync disposes it after that
    /// single use.
    /// </summary>
    private readonly Func<Task<Microsoft.Data.Sqlite.SqliteConnection>> _openOutbox;
    private readonly ChallengeSubmissionCoordinator _coordinator;
    private readonly AttemptLifecycle _lifecycle;
    private readonly AttemptJournal _journal;
    private readonly AcLapCorrelator _correlator;
    private readonly AcSetupCapture _setup;
    private readonly AcEligibilityEvaluator _evaluator;
    private readonly AcSetupReproductionCodec _codec;
    /// <summary>
    /// Read again at each commit, so every lap is timed against the anchors current at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<ServiceTimeAnchor>> _anchors;
    private readonly Func<DateTimeOffset> _now;
    private readonly Channel<Work> _queue;
    /// <summary>
    /// Correlated laps still waiting for a closed capture with the same lap time and lap count.
    /// </summary>
    private readonly List<AcCorrelatedLap> _correlated = [];
    /// <summary>
    /// Closed captures still waiting for their correlated lap; cleared on an accepted segment
    /// boundary and on exit.
    /// </summary>
    private readonly List<ClosedLapCapture> _closed = [];
    /// <summary>
    /// Segment ids in first-seen order; a segment's position in this list is its sequence number.
    /// </summary>
    private readonly List<Guid> _segments = [];
    private readonly List<CompetitiveLapResult> _results = [];
    /// <summary>
    /// Provisional lap id of the setup window that is currently open, if any.
    /// </summary>
    private Guid _openProvisionalLap;
    /// <summary>
    /// Qpc at which the window opened; later open and close calls take the maximum with this value
    /// so window qpc never moves backwards.
    /// </summary>
    private long _openedQpc;
    private bool _windowOpen;
    private int _segmentSequence;
    /// <summary>
    /// Raised by producer threads through Interlocked whenever an offer is dropped; the loop
    /// compares it with _overflowHandled to detect new drops.
    /// </summary>
    private long _overflow;
    private long _overflowHandled;
    private Task? _loop;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Lets only one of the loop and ExitAsync touch the correlated and closed lists and the setup
    /// window at a time.
    /// </summary>
    private readonly SemaphoreSlim _processing = new(1, 1);

    public CompetitiveAttemptPipeline(
        CompetitiveAttemptPipelineOptions options,
        LapTelemetryStore store,
        Func<Task<Microsoft.Data.Sqlite.SqliteConnection>> openOutbox,
        ChallengeSubmissionCoordinator coordinator,
        AttemptLifecycle lifecycle,
        AttemptJournal journal,
        AcLapCorrelator correlator,
        AcSetupCapture setup,
        AcEligibilityEvaluator evaluator,
        AcSetupReproductionCodec codec,
        Func<IReadOnlyList<ServiceTimeAnchor>> anchors,
        Func<DateTimeOffset>? now = null)
    {
        // Every dependency except the clock is required; without an injected clock, UTC now is
        // used.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _openOutbox = openOutbox ?? throw new ArgumentNullException(nameof(openOutbox));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _correlator = correlator ?? throw new ArgumentNullException(nameof(correlator));
        _setup = setup ?? throw new ArgumentNullException(nameof(setup));
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _anchors = anchors ?? throw new ArgumentNullException(nameof(anchors));
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // The three must share an attempt id so that journal entries, correlation results and
        // lifecycle decisions refer to the same attempt.
        if (lifecycle.AttemptId != journal.AttemptId || lifecycle.AttemptId != correlator.AttemptId)
        {
            throw new ArgumentException("The lifecycle, journal and correlator must belong to the same attempt.");
        }
        // Capacity is at least 16, e.g. MaxQueuedItems 4 gives 16. In Wait mode TryWrite returns
        // false on a full queue instead of dropping older items, while WriteAsync waits; one
        // reader matches the single loop, and many capture threads may write.
        _queue = Channel.CreateBounded<Work>(new BoundedChannelOptions(Math.Max(16, options.MaxQueuedItems))
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
    }

    public Guid AttemptId => _lifecycle.AttemptId;
    /// <summary>
    /// Returns a new list each time, so callers get a snapshot that later results do not change.
    /// </summary>
    public IReadOnlyList<CompetitiveLapResult> Results => [.. _results];

    /// <summary>Offers evidence without allowing a slow disk/database to stall telemetry capture.</summary>
    public bool OfferCsp(CspCompetitionObservation observation) =>
        Offer(new Work(WorkKind.Csp, Csp: observation));

    public bool OfferShm(AcShmLapTransition transition) =>
        Offer(new Work(WorkKind.Shm, Shm: transition));

    public bool OfferClosedLap(ClosedLapCapture capture) =>
        Offer(new Work(WorkKind.Closed, Closed: capture));

    /// <summary>
    /// The flags record which sources saw the boundary; the correlator uses them to decide whether
    /// the boundary is corroborated.
    /// </summary>
    public bool OfferSegmentBoundary(AcSegmentBoundaryKind kind, bool cspObserved, bool shmObserved, bool processChanged, long qpc) =>
        Offer(new Work(WorkKind.Boundary, Boundary: new BoundaryItem(kind, cspObserved, shmObserved, processChanged, qpc)));

    public bool OfferContinuityBreak(string code) =>
        Offer(new Work(WorkKind.Break, Text: code));

    private bool Offer(Work work)
    {
        // TryWrite never waits, so a slow store cannot hold up capture; a rejected item is only
        // counted, and the loop later records the count as a continuity gap.
        if (_queue.Writer.TryWrite(work))
        {
            return true;
        }
        Interlocked.Increment(ref _overflow);
        return false;
    }

    /// <summary>Registers the attempt, recovers committed laps and opens the current segment.</summary>
    public async Task StartAsync(long openQpc, CancellationToken cancellationToken = default)
    {
        // A missing record is created in phase "active"; an existing record that is not terminated
        // is resumed as it is.
        var existing = await _store.GetCompetitiveAttemptAsync(AttemptId).ConfigureAwait(false);
        if (existing is null)
        {
            await _store.RegisterCompetitiveAttemptAsync(new CompetitiveAttemptRecord(
                AttemptId, _lifecycle.Authorization.ParticipantGeneration, _options.AccountId,
                _options.ServiceOrigin, "active", null, null, null, _now())).ConfigureAwait(false);
        }
        else if (existing.Phase == "terminated")
        {
            throw new InvalidOperationException("A terminated attempt cannot capture again.");
        }
        // Recovery runs before the segment opens, so candidates from earlier runs exist before new
        // laps are committed.
        await RecoverAsync(cancellationToken).ConfigureAwait(false);
        // A setup window opens here only if setup state was already observed; if not, the first
        // CSP observation that setup accepts opens it.
        await OpenSegmentAsync(_correlator.SegmentId, openQpc, _setup.HasObservedState).ConfigureAwait(false);
        // Linking means both the caller's token and DisposeAsync can end the loop.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // CancellationToken.None keeps a token that is already cancelled from stopping the loop
        // task before it starts.
        _loop = Task.Run(() => RunAsync(_stop.Token), CancellationToken.None);
    }

    /// <summary>
    /// Commits in Durable or Recovered state are registered through their stored files, then every
    /// evidence file is registered; a file seen twice is skipped by the duplicate check, and
    /// finally the next candidate is enqueued.
    /// </summary>
    public async Task RecoverAsync(CancellationToken cancellationToken = default)
    {
        var commits = await _store.RecoverCompetitiveLapCommitsAsync(AttemptId, cancellationToken).ConfigureAwait(false);
        foreach (var commit in commits)
        {
            if (commit.State is CompetitiveLapRecoveryState.Durable or CompetitiveLapRecoveryState.Recovered)
            {
                await RegisterCandidateFromCommitAsync(commit).ConfigureAwait(false);
            }
        }
        var files = await _store.ListCompetitiveLapFilesAsync(AttemptId).ConfigureAwait(false);
        foreach (var file in files)
        {
            await RegisterCandidateFromEvidenceAsync(file).ConfigureAwait(false);
        }
        await EnqueueNextAsync().ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        if (_loop is null)
        {
            return;
        }
        // Completing the writer lets the loop process what is still queued and then end; later
        // offers return false.
        _queue.Writer.TryComplete();
        try { await _loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _loop = null;
    }

    public async Task DrainAsync()
    {
        // Continuations run asynchronously so the caller does not resume inline on the loop thread
        // while the loop holds the semaphore.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Unlike Offer, this waits for room, so the barrier is never dropped; its gate completes
        // once every earlier item has been handled.
        await _queue.Writer.WriteAsync(new Work(WorkKind.Barrier, Barrier: gate)).ConfigureAwait(false);
        await gate.Task.ConfigureAwait(false);
    }

    public async Task<AttemptLifecycleDecision> ExitAsync()
    {
        // Draining first means every offered closed capture has already had its chance to match a
        // correlated lap.
        await DrainAsync().ConfigureAwait(false);
        await _processing.WaitAsync().ConfigureAwait(false);
        try
        {
            // Each closed capture left over was never corroborated; the journal entry includes any
            // pending correlation sources that share its lap count or its lap time.
            var pending = _correlator.Pending;
            foreach (var closed in _closed)
            {
                await _journal.AppendAsync(AttemptJournalEventTypes.LapCrossing, JsonSerializer.SerializeToElement(new
                {
                    outcome = CompetitiveLapOutcome.EvidenceMissing.ToString(),
                    reason = "crossing_not_corroborated",
                    providerLapCount = closed.LapNumber,
                    lapTimeMs = closed.LapTimeMs,
                    pendingCorrelation = pending.Where(source =>
                            source.ProviderLapCount == closed.LapNumber || source.OfficialLapTimeMs == closed.LapTimeMs)
                        .ToArray()
                }), segmentId: _correlator.SegmentId).ConfigureAwait(false);
            }
            _closed.Clear();
        }
        finally
        {
            _processing.Release();
        }
        // The lifecycle exit is requested only after the unmatched captures are journaled and the
        // semaphore is released.
        var decision = _lifecycle.Exit();
        if (decision.Accepted)
        {
            await ApplyActionsAsync(decision).ConfigureAwait(false);
        }
        return decision;
    }

    public async Task<AttemptLifecycleDecision> CloseCompetitionAsync(AttemptCloseReason reason)
    {
        await DrainAsync().ConfigureAwait(false);
        var decision = _lifecycle.CloseCompetition(reason);
        if (decision.Accepted)
        {
            // Only these three reasons persist the terminated phase; other close reasons leave the
            // stored phase unchanged.
            if (reason is AttemptCloseReason.Suspension or AttemptCloseReason.ChallengeCancelled or AttemptCloseReason.AccountDeleted)
            {
                // The terminal reason is the enum name in lower case, e.g. Suspension becomes
                // "suspension".
                await _store.SetCompetitiveAttemptPhaseAsync(AttemptId, "terminated", reason.ToString().ToLowerInvariant(), _now()).ConfigureAwait(false);
            }
            await ApplyActionsAsync(decision).ConfigureAwait(false);
        }
        return decision;
    }

    public async Task<AttemptLifecycleDecision> RevokeAsync(AttemptCloseReason reason, string terminalReason)
    {
        // The terminated phase and the blocking of pending candidates are persisted before the
        // lifecycle revoke and before draining.
        await _store.SetCompetitiveAttemptPhaseAsync(AttemptId, "terminated", terminalReason, _now()).ConfigureAwait(false);
        await _store.BlockPendingCompetitiveCandidatesAsync(AttemptId, "competition_revoked", _now()).ConfigureAwait(false);
        var decision = _lifecycle.Revoke(reason);
        await DrainAsync().ConfigureAwait(false);
        return decision;
    }

    private async Task ApplyActionsAsync(AttemptLifecycleDecision decision)
    {
        // A request to evaluate and publish leads to one more enqueue from the store.
        if (decision.Actions.Contains(AttemptLifecycleAction.EvaluateAndPublishCandidate))
        {
            await EnqueueNextAsync().ConfigureAwait(false);
        }
        // The helper is activated only when at least one stored candidate is in the Queued state.
        if ((decision.Actions.Contains(AttemptLifecycleAction.ActivateTransferHelper) ||
                decision.Actions.Contains(AttemptLifecycleAction.EvaluateAndPublishCandidate)) &&
            await HasQueuedWorkAsync().ConfigureAwait(false))
        {
            _coordinator.ActivateHelper(true);
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Ends when the writer is completed and the queue is empty, or when the token is
        // cancelled.
        await foreach (var work in _queue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            await _processing.WaitAsync().ConfigureAwait(false);
            // A failure other than cancellation is recorded as CommitFailed with the exception
            // type name, and any barrier on the item is released so DrainAsync does not wait
            // forever; the loop then carries on with the next item.
            try { await ProcessAsync(work).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Record(new(CompetitiveLapOutcome.CommitFailed, null, [ex.GetType().Name]));
                work.Barrier?.TrySetResult();
            }
            finally
            {
                _processing.Release();
            }
        }
    }

    internal async Task ProcessAsync(Work work)
    {
        // Dropped offers are journaled before the current item, so the gap appears ahead of the
        // evidence that followed the drop.
        await HandleOverflowAsync().ConfigureAwait(false);
        switch (work.Kind)
        {
            case WorkKind.Csp:
                // When setup accepts the observation and no window is open, a window opens at the
                // later of the message's qpc and the last opening qpc.
                if (_setup.Observe(work.Csp!) && !_windowOpen)
                {
                    OpenSetupLap(_correlator.SegmentId, Math.Max(work.Csp!.ReceivedQpc, _openedQpc));
                }
                // Only "lap_completed_raw" messages reach the correlator; other CSP messages only
                // feed setup capture.
                if (work.Csp!.MessageType == "lap_completed_raw")
                {
                    await OnCorrelationAsync(_correlator.ObserveCsp(work.Csp)).ConfigureAwait(false);
                }
                break;
            case WorkKind.Shm:
                await OnCorrelationAsync(_correlator.ObserveShm(work.Shm!)).ConfigureAwait(false);
                break;
            case WorkKind.Closed:
                // The capture is stored first so that a correlated lap which arrived earlier can
                // match it now.
                _closed.Add(work.Closed!);
                await FinalizeReadyAsync().ConfigureAwait(false);
                break;
            case WorkKind.Boundary:
                await OnBoundaryAsync(work.Boundary!).ConfigureAwait(false);
                break;
            case WorkKind.Break:
                // Setup continuity is broken and the gap is journaled under the current segment,
                // using the offered code.
                _setup.BreakContinuity(work.Text!);
                await _journal.RecordGapAsync(work.Text!, segmentId: _correlator.SegmentId).ConfigureAwait(false);
                break;
        }
        work.Barrier?.TrySetResult();
    }

    /// <summary>
    /// Compares the counter with what was handled last, e.g. counter 3 and handled 1 gives one gap
    /// entry for both drops and sets handled to 3.
    /// </summary>
    private async Task HandleOverflowAsync()
    {
        var value = Interlocked.Read(ref _overflow);
        if (value == _overflowHandled)
        {
            return;
        }
        _overflowHandled = value;
        _setup.BreakContinuity("capture_queue_overflow");
        await _journal.RecordGapAsync("capture_queue_overflow", segmentId: _correlator.SegmentId).ConfigureAwait(false);
    }

    private async Task OnCorrelationAsync(AcLapCorrelationResult result)
    {
        // A correlated lap is queued and matching is tried at once.
        if (result.Outcome == AcLapCorrelationOutcome.Correlated && result.Lap is { } lap)
        {
            _correlated.Add(lap);
            await FinalizeReadyAsync().ConfigureAwait(false);
            return;
        }
        // Conflicts and rejections that carry a diagnostic are journaled under the diagnostic's
        // own segment; every other outcome is ignored.
        if (result.Diagnostic is not null && result.Outcome is AcLapCorrelationOutcome.Conflict or AcLapCorrelationOutcome.Rejected)
        {
            await _journal.RecordGapAsync(result.Diagnostic.Code, segmentId: result.Diagnostic.SegmentId).ConfigureAwait(false);
        }
    }

    private async Task OnBoundaryAsync(BoundaryItem boundary)
    {
        var previous = _correlator.SegmentId;
        var segment = _correlator.BeginCorroboratedSegment(
            boundary.Kind, boundary.CspObserved, boundary.ShmObserved, boundary.ProcessChanged);
        // Returning the same segment means the boundary was not accepted, so only a gap is
        // journaled and all state is kept.
        if (segment == previous)
        {
            await _journal.RecordGapAsync("segment_boundary_uncorroborated", segmentId: previous).ConfigureAwait(false);
            return;
        }
        // Correlated laps from other segments and every pending closed capture are dropped,
        // because they cannot be paired across a boundary.
        _correlated.RemoveAll(item => item.SegmentId != segment);
        _closed.Clear();
        try
        {
            // Closing throws InvalidOperationException when setup rejects the close, e.g. when no
            // window is open; the exception is ignored.
            _setup.CloseLap(_openProvisionalLap, Math.Max(boundary.Qpc, _openedQpc));
            _windowOpen = false;
        }
        catch (InvalidOperationException) { }
        _setup.BreakContinuity("segment_boundary");
        // The flag is cleared even if the close threw, and the new segment opens without a window
        // until setup observes state again.
        _windowOpen = false;
        await OpenSegmentAsync(segment, Math.Max(boundary.Qpc, _openedQpc), false).ConfigureAwait(false);
    }

    private async Task OpenSegmentAsync(Guid segmentId, long qpc, bool openWindow = true)
    {
        // A segment that was already seen keeps its original sequence, e.g. with [A, B] reopening
        // A gives sequence 0.
        if (!_segments.Contains(segmentId))
        {
            _segments.Add(segmentId);
        }
        _segmentSequence = _segments.IndexOf(segmentId);
        await _journal.AppendAsync(AttemptJournalEventTypes.SegmentOpen, JsonSerializer.SerializeToElement(new
        {
            sequence = _segmentSequence
        }), segmentId: segmentId).ConfigureAwait(false);
        if (openWindow)
        {
            OpenSetupLap(segmentId, qpc);
        }
    }

    private void OpenSetupLap(Guid segmentId, long qpc)
    {
        // A fresh provisional id is made for each window; if setup refuses with
        // InvalidOperationException, the previous window fields stay as they were.
        var provisional = Guid.NewGuid();
        try { _setup.OpenLap(segmentId, provisional, qpc); }
        catch (InvalidOperationException) { return; }
        _openProvisionalLap = provisional;
        _openedQpc = qpc;
        _windowOpen = true;
    }

    private async Task FinalizeReadyAsync()
    {
        // A copy is iterated because matched laps are removed from the list inside the loop.
        var ready = _correlated.ToArray();
        for (var index = 0; index < ready.Length; index++)
        {
            var lap = ready[index];
            // The first capture with the same lap time and provider lap count is taken; a lap with
            // no match stays queued for a later capture.
            var closed = _closed.FirstOrDefault(item =>
                item.LapTimeMs == lap.OfficialLapTimeMs && item.LapNumber == lap.ProviderLapCount);
            if (closed is null)
            {
                continue;
            }
            _correlated.Remove(lap);
            _closed.Remove(closed);
            var result = await CommitLapAsync(lap, closed).ConfigureAwait(false);
            Record(result);
            await EnqueueNextAsync().ConfigureAwait(false);
        }
    }

    private async Task<CompetitiveLapResult> CommitLapAsync(AcCorrelatedLap lap, ClosedLapCapture closed)
    {
        // The crossing interval spans the two source timestamps, e.g. shared memory 1000 and CSP
        // 1200 give low 1000 and high 1200, and the epoch is chosen at 1200.
        var low = Math.Min(lap.ShmTransition.ReceivedQpc, lap.CspCallback.ReceivedQpc);
        var high = Math.Max(lap.ShmTransition.ReceivedQpc, lap.CspCallback.ReceivedQpc);
        var crossingEpochId = _options.CrossingEpochAt?.Invoke(high) ?? _options.CrossingEpochId;
        var crossingEpoch = crossingEpochId.ToString("D");
        // Exceptions from the BeforeCommit hook are ignored unless they are cancellations.
        try { _options.BeforeCommit?.Invoke(); } catch (Exception ex) when (ex is not OperationCanceledException) { }
        AcSetupLapEvidence setup;
        try
        {
            // The window closes at the crossing and a new one opens at the same qpc, so the next
            // lap's setup evidence starts where this one ends.
            setup = _setup.CloseLap(_openProvisionalLap, high);
            _windowOpen = false;
        }
        catch (InvalidOperationException)
        {
            setup = null!;
        }
        OpenSetupLap(lap.SegmentId, high);
        // If no window was open, or the evidence belongs to another segment, missing-lap evidence
        // covering low to high is used instead.
        if (setup is null || setup.SegmentId != lap.SegmentId)
        {
            setup = _setup.MissingLap(lap.SegmentId, lap.LapId, low, high);
        }
        var conditions = AcConditionEvidenceMapper.FromSession(closed.Conditions);
        var eligibility = _evaluator.Evaluate(lap, new AcEligibilityContext(
            _options.AcBuild, _options.CspVersion, _options.CspBuild, conditions));
        // Invalidating ends the whole attempt: the lifecycle is invalidated, the phase is stored
        // as terminated, and reasons gather the codes, per-condition codes as "conditionId:code"
        // and mismatched observed values cut to 40 characters.
        if (eligibility.AttemptDisposition == AcAttemptEligibilityDisposition.InvalidateAttempt)
        {
            _lifecycle.Invalidate();
            await _store.SetCompetitiveAttemptPhaseAsync(AttemptId, "terminated", "attempt_invalidated", _now()).ConfigureAwait(false);
            var reasons = eligibility.Codes
                .Concat(eligibility.Conditions.SelectMany(item => item.Codes.Select(code => $"{item.ConditionId}:{code}")))
                .Concat(eligibility.Conditions.Where(item => item.State == AcConditionState.Mismatch)
                    .SelectMany(item => item.Observations.Select(observation =>
                        $"condition_observed:{item.ConditionId}:{observation.Phase}={Truncate(observation.Value.GetRawText(), 40)}")))
                .Distinct()
                .ToArray();
            return await Skip(lap, CompetitiveLapOutcome.AttemptInvalidated,
                reasons.Length == 0 ? ["attempt_invalidated"] : reasons).ConfigureAwait(false);
        }
        // Timing is evaluated before lifecycle classification, since ClassifyLap decides from this
        // time evidence.
        var time = LapTimeEvidenceCalculator.Evaluate(AttemptId, _options.ClockModel, _anchors(),
            new CrossingQpcInterval(crossingEpoch, low, high));
        // The checks run in order: personal laps become NotCompetitive, lifecycle-ineligible laps
        // become NotEligible, and only then is the evaluator's lap eligibility checked.
        var disposition = _lifecycle.ClassifyLap(time);
        if (disposition.Kind == LapDispositionKind.Personal)
        {
            return await Skip(lap, CompetitiveLapOutcome.NotCompetitive, disposition.Reasons.ToArray()).ConfigureAwait(false);
        }
        if (disposition.Kind == LapDispositionKind.NotEligible)
        {
            return await Skip(lap, CompetitiveLapOutcome.NotEligible, disposition.Reasons.ToArray()).ConfigureAwait(false);
        }
        if (!eligibility.LapEligible)
        {
            // Duplicate codes are removed; an empty list becomes the single code
            // "lap_not_eligible".
            var reasons = eligibility.Codes
                .Concat(eligibility.Conditions.SelectMany(item => item.Codes.Select(code => $"{item.ConditionId}:{code}")))
                .Concat(conditions.Gaps.Select(code => $"condition_gap:{code}"))
                .Concat(eligibility.RawValidity.Where(item => item.Interpretation != AcValidityInterpretation.Valid)
                    .Select(item => $"validity:{item.SignalId}:{item.Code}"))
                .Concat(eligibility.RawValidity.Select(item => $"raw:{item.SignalId}={Truncate(item.RawValue?.GetRawText() ?? "null", 40)}"))
                .Concat(eligibility.SportValidity == 0 ? [] : [$"sport_validity:{eligibility.SportValidity}"])
                .Concat(eligibility.ConditionState == 0 ? [] : [$"condition_state:{eligibility.ConditionState}"])
                .Distinct()
                .ToArray();
            return await Skip(lap, CompetitiveLapOutcome.NotEligible, reasons.Length == 0 ? ["lap_not_eligible"] : reasons).ConfigureAwait(false);
        }
        // Without coverage from the capture, a complete coverage spanning the crossing interval is
        // assumed.
        var coverage = closed.Coverage ?? new LapCoverageSummary(
            LapCoverageState.Complete, [], [], low, high, 0, 0);
        setup.Initial.TryGetValue("csp.setup_snapshot.raw_ini", out var raw);
        var initial = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Entries with no value, or whose key has no matching profile property id, are left out of
        // the reproduction input.
        foreach (var entry in setup.Initial)
        {
            if (entry.Value.Value is not { } element)
            {
                continue;
            }
            var profileId = CompetitiveSubmissionAssembler.ProfilePropertyIds([entry.Key]).FirstOrDefault();
            if (profileId is not null)
            {
                initial[profileId] = element;
            }
        }
        var bytes = raw?.RawBytes ?? [];
        // The raw snapshot's own digest is preferred; otherwise a lowercase hex SHA-256 of the
        // bytes is computed, which may be of zero bytes.
        var digest = raw?.DigestSha256 ?? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        var reproduction = _codec.Reproduce(new AcSetupReproductionRequest(
            lap.ShmTransition.CarId, bytes, digest, initial));
        // The journal analysis supplies the last event digest and whether this lap's segment is
        // continuous, both of which go into the draft.
        var analysis = await _journal.AnalyzeAsync().ConfigureAwait(false);
        var currentSegment = analysis.Segments.FirstOrDefault(item => item.SegmentId == lap.SegmentId);
        CompetitiveSubmissionDraft draft;
        try
        {
            draft = CompetitiveSubmissionAssembler.Assemble(new CompetitiveSubmissionInput(
                lap, _lifecycle.Authorization.ParticipantGeneration, _options.CaptureProfileVersion,
                closed.SectorTimesMs, setup, reproduction, eligibility, coverage,
                _options.ClockModel.ClockModelId, crossingEpoch, _anchors(),
                new CrossingQpcInterval(crossingEpoch, low, high), time,
                _options.ClockModel.MaxAbsRateErrorPpm, _options.ClockModel.ResolutionMarginUtcTicks,
                _options.SegmentLocalEpochId, _options.SegmentProcessIdentity, _segmentSequence,
                _options.SegmentOpenedAtEvidence, analysis.LastEventDigest ?? new string('0', 64),
                currentSegment?.Continuous == true, _options.ExportContext));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Assembly errors of these two types skip the lap as EvidenceMissing, with the
            // exception message in the reason.
            return await Skip(lap, CompetitiveLapOutcome.EvidenceMissing, ["assembly_failed:" + ex.Message]).ConfigureAwait(false);
        }
        // All other constructor arguments are fixed values here, so the id varies only with the
        // lap's identity, lap time and computed finish ticks.
        var operationId = ChallengeSubmissionCoordinator.DeriveId("commit", new ChallengeSubmissionCandidate(
            lap.AttemptId, lap.SegmentId, lap.LapId, lap.CaptureSequence, lap.OfficialLapTimeMs,
            time.ComputedFinishUtcTicks, new string('0', 64), new string('0', 64), "x", DateTimeOffset.UnixEpoch));
        // The intent, with a hash of the commit evidence, is journaled before the store write, so
        // an interrupted commit still leaves a trace.
        await _journal.RecordLapCommitIntentAsync(lap.SegmentId, lap.LapId, operationId,
            CanonicalJson.Sha256Hex(draft.CommitEvidence)).ConfigureAwait(false);
        CompetitiveLapCommitReceipt receipt;
        try
        {
            receipt = await _store.CommitCompetitiveLapAsync(new CompetitiveLapCommitRequest(
                operationId, AttemptId, _lifecycle.Authorization.ParticipantGeneration, lap.SegmentId,
                lap.LapId, lap.CaptureSequence, lap.ProviderLapCount, closed.Frames, closed.ChannelMask,
                draft.CommitEvidence)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Store and I/O failures of these types end this lap as CommitFailed; other exceptions
            // reach RunAsync.
            return Record(new(CompetitiveLapOutcome.CommitFailed, lap.LapId, [ex.GetType().Name]));
        }
        // Durability is journaled only after the store has returned a receipt, and the candidate
        // is then registered from the stored file.
        await _journal.RecordLapDurableAsync(receipt).ConfigureAwait(false);
        await RegisterCandidateFromCommitAsync(receipt).ConfigureAwait(false);
        return new CompetitiveLapResult(CompetitiveLapOutcome.Committed, lap.LapId, [], receipt);
    }

    private CompetitiveLapResult Record(CompetitiveLapResult result)
    {
        _results.Add(result);
        return result;
    }

    /// <summary>
    /// Cuts values longer than the maximum, e.g. a 50-character value keeps only its first 40
    /// characters.
    /// </summary>
    private static string Truncate(string value, int maximum) =>
        value.Length <= maximum ? value : value[..maximum];

    /// <summary>
    /// NotCompetitive and NotEligible laps are journaled as lap crossings tied to the lap; every
    /// other outcome is journaled as a gap under the comma-joined codes. The caller records the
    /// result.
    /// </summary>
    private async Task<CompetitiveLapResult> Skip(AcCorrelatedLap lap, CompetitiveLapOutcome outcome, params string[] codes)
    {
        var reason = string.Join(',', codes);
        if (outcome is CompetitiveLapOutcome.NotCompetitive or CompetitiveLapOutcome.NotEligible)
        {
            await _journal.AppendAsync(AttemptJournalEventTypes.LapCrossing, JsonSerializer.SerializeToElement(new
            {
                outcome = outcome.ToString(),
                reason
            }), segmentId: lap.SegmentId, lapId: lap.LapId).ConfigureAwait(false);
        }
        else
        {
            await _journal.RecordGapAsync(reason, segmentId: lap.SegmentId).ConfigureAwait(false);
        }
        return new CompetitiveLapResult(outcome, lap.LapId, codes, null);
    }

    private async Task RegisterCandidateFromCommitAsync(CompetitiveLapCommitReceipt receipt)
    {
        // Nothing is registered when the store has no file for the receipt.
        if (await _store.GetCompetitiveLapFileAsync(receipt.AttemptId, receipt.SegmentId, receipt.LapId).ConfigureAwait(false) is { } file)
        {
            await RegisterCandidateFromEvidenceAsync(file).ConfigureAwait(false);
        }
    }

    private async Task RegisterCandidateFromEvidenceAsync(CompetitiveLapFileRecord file)
    {
        using var document = JsonDocument.Parse(file.EvidenceJson);
        // Evidence without an integer lap time or a string finish-ticks value under
        // trustedValidation is skipped without registering anything.
        if (!document.RootElement.TryGetProperty("trustedValidation", out var candidate) ||
            !candidate.TryGetProperty("lapTimeMs", out var lapTimeElement) ||
            !lapTimeElement.TryGetInt32(out var lapTimeMs) ||
            !candidate.TryGetProperty("qpcFinishUtcTicks", out var finishTicksElement) ||
            finishTicksElement.GetString() is not { } finishTicks)
        {
            return;
        }
        var current = await _store.ListCompetitiveCandidatesAsync(file.AttemptId).ConfigureAwait(false);
        // A candidate already registered for the same lap and segment is not registered again, so
        // recovery and a fresh commit cannot duplicate it.
        if (current.Any(item => item.LapId == file.LapId && item.SegmentId == file.SegmentId))
        {
            return;
        }
        await _store.RegisterCompetitiveCandidateAsync(new CompetitiveCandidateRecord(
            file.AttemptId, file.SegmentId, file.LapId, file.CaptureSequence, lapTimeMs, finishTicks,
            CompetitiveCandidateState.Durable, [], null, _now())).ConfigureAwait(false);
    }

    private async Task EnqueueNextAsync()
    {
        // A short-lived connection is opened for each call and disposed when the enqueue returns.
        await using var outbox = await _openOutbox().ConfigureAwait(false);
        await CompetitiveSubmissionQueue.EnqueueNextAsync(_store, outbox, _coordinator, AttemptId, _now()).ConfigureAwait(false);
    }

    private async Task<bool> HasQueuedWorkAsync()
    {
        var candidates = await _store.ListCompetitiveCandidatesAsync(AttemptId).ConfigureAwait(false);
        // True if any candidate of this attempt is in the Queued state.
        return candidates.Any(item => item.State == CompetitiveCandidateState.Queued);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loop without working through the rest of the queue; errors
        // from stopping are ignored so disposal always reaches the token's disposal.
        _stop?.Cancel();
        try { await StopAsync().ConfigureAwait(false); }
        catch (Exception)
        {
        }
        _stop?.Dispose();
    }

    /// <summary>Carries every event consumed by the pipeline.</summary>
    internal sealed record Work(
        WorkKind Kind,
        CspCompetitionObservation? Csp = null,
        AcShmLapTransition? Shm = null,
        ClosedLapCapture? Closed = null,
        BoundaryItem? Boundary = null,
        string? Text = null,
        TaskCompletionSource? Barrier = null);

    /// <summary>
    /// Holds the boundary kind, which sources observed it, whether the process changed, and the qpc
    /// used to close and reopen the setup window.
    /// </summary>
    internal sealed record BoundaryItem(
        AcSegmentBoundaryKind Kind,
        bool CspObserved,
        bool ShmObserved,
        bool ProcessChanged,
        long Qpc);

    /// <summary>
    /// Barrier has no case in ProcessAsync; such an item only completes its gate after all earlier
    /// items have been processed.
    /// </summary>
    internal enum WorkKind
    {
        Csp,
        Shm,
        Closed,
        Boundary,
        Break,
        Barrier
    }
}
