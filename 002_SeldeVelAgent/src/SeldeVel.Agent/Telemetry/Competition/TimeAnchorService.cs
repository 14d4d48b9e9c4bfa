using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Produces service time anchors for an attempt's source epochs. Work runs side-by-side with
/// lap evidence, never in the QPC write path, and every request has a bounded timeout.
/// </summary>
public sealed class TimeAnchorService : ITimeAnchorSource, IAsyncDisposable
{
    /// <summary>
    /// Holds the request id, the request-time QPC (Q0) and the epoch. It is reused across retries
    /// so the id stays the idempotency key.
    /// </summary>
    private sealed record Pending(Guid RequestId, long Q0, Guid Epoch);

    private readonly Guid _attemptId;
    private readonly Guid _owner;
    private readonly string _nonce;
    private readonly string _origin;
    private readonly TimeAnchorPolicy _policy;
    private readonly AttemptClockModel _clock;
    private readonly IAnchorTransport _transport;
    private readonly ILocalSessionSource _session;
    private readonly Func<long> _qpc;
    private readonly Func<long> _monotonicMs;
    private readonly long _frequency;
    private readonly AttemptJournal _journal;
    private readonly IAnchorStore _anchorStore;

    /// <summary>
    /// Epoch boundaries in order: the initial epoch, then each new epoch with the QPC at which
    /// it began. Guarded by <see cref="_gate"/>.
    /// </summary>
    private readonly List<(long qpc, Guid epoch)> _epochs = [];

    private readonly List<ServiceTimeAnchor> _anchors = [];
    private readonly object _gate = new();
    private Pending? _pending;
    /// <summary>
    /// A trigger queued to run on the next tick regardless of the periodic schedule.
    /// </summary>
    private AnchorTrigger? _immediate;
    /// <summary>
    /// The monotonic millisecond time at which the next periodic anchor or retry falls due.
    /// </summary>
    private long _nextDueMs;
    /// <summary>
    /// The current backoff. It doubles after each transient failure up to RetryMaximumMs and resets
    /// on success.
    /// </summary>
    private long _retryMs;
    private bool _stopped;
    private bool _started;
    private bool _connected = true;

    /// <summary>Raised once if the server proves the attempt revoked (terminal, local-only).</summary>
    public event Action<string?>? RevocationKnown;

    /// <param name="initialEpoch">the source epoch in force now (the attempt's current epoch)</param>
    public TimeAnchorService(
        Guid attemptId,
        Guid ownerUserId,
        string nonce,
        string serviceOrigin,
        TimeAnchorPolicy policy,
        AttemptClockModel clock,
        Guid initialEpoch,
        IAnchorTransport transport,
        ILocalSessionSource session,
        Func<long> qpc,
        long qpcFrequency,
        Func<long> monotonicMs,
        AttemptJournal journal,
        IAnchorStore anchorStore)
    {
        // Ids, nonce and frequency are checked up front so that every anchor carries a complete
        // producer identity.
        if (attemptId == Guid.Empty || ownerUserId == Guid.Empty || string.IsNullOrWhiteSpace(nonce)
            || initialEpoch == Guid.Empty || qpcFrequency <= 0)
        {
            throw new ArgumentException("A complete anchor producer identity is required.");
        }
        _attemptId = attemptId;
        _owner = ownerUserId;
        _nonce = nonce;
        _origin = serviceOrigin;
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _qpc = qpc ?? throw new ArgumentNullException(nameof(qpc));
        _monotonicMs = monotonicMs ?? throw new ArgumentNullException(nameof(monotonicMs));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _anchorStore = anchorStore ?? throw new ArgumentNullException(nameof(anchorStore));
        _frequency = qpcFrequency;
        // The initial boundary is stamped with the QPC at construction, so _epochs is never empty
        // and the [^1] and [0] lookups are always valid.
        _epochs.Add((_qpc(), initialEpoch));
        _retryMs = policy.RetryMinimumMs;
    }

    // ---------------- inspectable, lap-independent state ----------------

    /// <summary>Anchors recorded so far, across all epochs.</summary>
    public IReadOnlyList<ServiceTimeAnchor> Anchors
    {
        // Returns a copy so callers can enumerate it without holding the lock.
        get { lock (_gate) { return [.. _anchors]; } }
    }

    public Guid CurrentEpoch { get { lock (_gate) { return _epochs[^1].epoch; } } }
    public bool Connected { get { lock (_gate) { return _connected; } } }
    public bool Stopped { get { lock (_gate) { return _stopped; } } }
    public int EpochCount { get { lock (_gate) { return _epochs.Count; } } }
    /// <summary>Last failure to persist an anchor (diagnostic only).</summary>
    public string? LastPersistError { get; private set; }

    /// <summary>The epoch a crossing at <paramref name="qpc"/> belongs to: the last epoch whose
    /// boundary it does not predate (epoch changes are monotonic). Used to attribute a candidate
    /// lap to the epoch in force at its accepted start line crossing.</summary>
    public Guid CrossingEpochAt(long qpc)
    {
        lock (_gate)
        {
            // Scans from the newest boundary, which is valid because boundaries are only appended
            // with increasing QPC.
            for (var i = _epochs.Count - 1; i >= 0; i--)
            {
                if (qpc >= _epochs[i].qpc) return _epochs[i].epoch;
            }
            // A QPC earlier than construction is attributed to the initial epoch.
            return _epochs[0].epoch;
        }
    }

    // ---------------- lifecycle signals ----------------

    /// <summary>Arms the attempt start anchor or schedules the first periodic one. Idempotent.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            if (_policy.AnchorOnAttemptStart) _immediate = AnchorTrigger.AttemptStart;
            else _nextDueMs = _monotonicMs() + _policy.IntervalMs;
        }
        // Released outside the lock. This cuts short the background loop's wait so the queued work
        // runs promptly.
        _wake.Release();
    }

    /// <summary>The source switched; a new epoch begins so evidence under the old epoch
    /// is not transferred.</summary>
    public void NotifySourceEpochChange() =>
        NewEpoch(AnchorTrigger.SourceEpochChange, _policy.AnchorOnSourceEpochChange, "source_epoch_changed");

    /// <summary>A game resume: new epoch (game time continuity is unproven) and, if the policy asks, an immediate anchor.</summary>
    public void NotifyResume() => NewEpoch(AnchorTrigger.Resume, _policy.AnchorOnResume, "resumed");

    /// <summary>Link restoration requests an anchor for the current epoch.</summary>
    public void NotifyConnectivityRestored()
    {
        lock (_gate)
        {
            if (_stopped || !_policy.AnchorOnReconnect) return;
            // A trigger that is already queued is kept, and a reconnect does not replace it.
            _immediate ??= AnchorTrigger.Reconnect;
        }
        _wake.Release();
    }

    /// <summary>Before a candidate commit, requests an anchor when the current epoch's newest one
    /// is stale. A commit never waits on this.</summary>
    public void RequestIfStale()
    {
        lock (_gate)
        {
            if (_stopped || !_policy.AnchorBeforeCandidateCommitWhenStale || !IsStaleLocked()) return;
            _immediate ??= AnchorTrigger.StaleBeforeCommit;
        }
        _wake.Release();
    }

    private bool IsStaleLocked()
    {
        var epoch = _epochs[^1].epoch.ToString("D");
        // Anchors store the epoch as a "D" string, so the lookup must use that same format.
        var newest = _anchors.LastOrDefault(item => item.EpochId == epoch);
        if (newest is null) return true;
        var age = _qpc() - newest.ResponseQpc;
        // Half of the consumer limit leaves the request itself room to land before the commit
        // declares the anchor Stale.
        return age > AttemptClockModel.MillisecondsToQpcFloor(_clock.MaxAnchorAgeMs, _frequency) / 2;
    }

    private void NewEpoch(AnchorTrigger trigger, bool anchorNow, string code)
    {
        Guid previous, current;
        lock (_gate)
        {
            if (_stopped) return;
            previous = _epochs[^1].epoch;
            current = Guid.NewGuid();
            _epochs.Add((_qpc(), current));
            _pending = null; // an in-flight request of the old epoch is stale; its reply is dropped
            // A plain assignment, so this trigger replaces any trigger already queued.
            if (anchorNow) _immediate = trigger;
        }
        // Not awaited, so the caller is never blocked by the journal, and a journal failure is
        // swallowed.
        _ = RecordAsync(code, previous, current);
        _wake.Release();
    }

    private async Task RecordAsync(string code, Guid previous, Guid current)
    {
        try
        {
            await _journal.AppendAsync(AttemptJournalEventTypes.Gap,
                JsonSerializer.SerializeToElement(new
                {
                    code = "qpc_epoch_" + code,
                    previousEpochId = previous.ToString("D"),
                    currentEpochId = current.ToString("D"),
                })).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Diagnostic marker only.
        }
    }

    // ---------------- the producer (side-by-side with commits; never in the QPC write path) ----------------

    /// <summary>
    /// Performs at most one bounded anchor request when one is due. The epoch and request QPC are
    /// captured before the request, and the reply applies only if no newer epoch began in flight.
    /// The background loop is this with a delay between calls.
    /// </summary>
    public async Task<AnchorTickResult> TickAsync(CancellationToken cancellationToken = default)
    {
        // Serialises ticks so that a manual TickAsync call and the loop never run two requests at
        // once.
        await _tick.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AnchorTrigger trigger;
            lock (_gate)
            {
                if (_stopped) return new AnchorTickResult(AnchorOutcome.Stopped);
                if (!_started) return new AnchorTickResult(AnchorOutcome.NotDue);
                var nowMs = _monotonicMs();
                if (_immediate is { } immediate)
                {
                    trigger = immediate;
                    _immediate = null;
                }
                else if (nowMs >= _nextDueMs) trigger = _pending is null ? AnchorTrigger.Periodic : AnchorTrigger.Retry;
                else return new AnchorTickResult(AnchorOutcome.NotDue);
            }
            return await RequestOnceAsync(trigger, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _tick.Release();
        }
    }

    private async Task<AnchorTickResult> RequestOnceAsync(AnchorTrigger trigger, CancellationToken cancellationToken)
    {
        var session = _session.Read();
        // The session checks run before a pending request is created, so these failures leave any
        // existing request untouched.
        if (session is null) return Fail(AnchorOutcome.NoSession, trigger, _policy.RetryMaximumMs);
        if (session.AccountId != _owner) return Fail(AnchorOutcome.SessionMismatch, trigger, _policy.RetryMaximumMs);

        // A retried/pending request keeps its id and Q0: the request id is the idempotency key,
        // so replay-after-lost-response returns the same anchor instead of a second one.
        Pending request;
        lock (_gate)
        {
            request = _pending ?? new Pending(Guid.NewGuid(), _qpc(), _epochs[^1].epoch);
            _pending = request;
        }

        var result = await _transport.PostAsync(_origin, _attemptId, session.BearerToken,
            new AnchorWireRequest(request.RequestId, _nonce, request.Q0.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            TimeSpan.FromMilliseconds(_policy.RequestTimeoutMs), cancellationToken).ConfigureAwait(false);
        // Taken after the reply, so that Q0 and q1 bracket the server's receive and send times.
        var q1 = _qpc();

        switch (result.Status)
        {
            case AnchorTransportStatus.Ok:
                return await RecordAnchorAsync(request, result, q1, trigger).ConfigureAwait(false);
            case AnchorTransportStatus.Unauthorized:
                // Expired session: keep the attempt and retry after the maximum delay.
                return Fail(AnchorOutcome.Unauthorized, trigger, _policy.RetryMaximumMs);
            case AnchorTransportStatus.Rejected:
                // Stopping is terminal, and every later TickAsync returns Stopped.
                lock (_gate) { _stopped = true; _pending = null; }
                await TryJournalAsync("time_anchor_rejected:" + (result.Code ?? "unknown")).ConfigureAwait(false);
                return new AnchorTickResult(AnchorOutcome.Rejected, trigger);
            case AnchorTransportStatus.Revoked:
                lock (_gate) { _stopped = true; _pending = null; }
                await TryJournalAsync("time_anchor_revoked").ConfigureAwait(false);
                // Raised outside the lock. Because ticks are serialised and _stopped is already
                // set, this fires at most once.
                RevocationKnown?.Invoke("attempt_revoked"); // terminal and local-only
                return new AnchorTickResult(AnchorOutcome.Revoked, trigger);
            case AnchorTransportStatus.IdempotencyConflict:
                // The server already holds an anchor for this request id with a different body;
                // a fresh id on the next tick resolves it rather than wedging the attempt.
                lock (_gate) { _pending = null; _immediate = AnchorTrigger.Retry; }
                return new AnchorTickResult(AnchorOutcome.Transient, trigger);
            default:
                return FailWithBackoff(trigger);
        }
    }

    private async Task<AnchorTickResult> RecordAnchorAsync(Pending request, AnchorTransportResult result, long q1, AnchorTrigger trigger)
    {
        Guid current;
        lock (_gate) current = _epochs[^1].epoch;
        // A newer epoch, or a QPC that ran backwards, voids the reply. The next tick retries at
        // once with a fresh request id.
        if (current != request.Epoch || q1 < request.Q0)
        {
            lock (_gate) { _pending = null; _immediate = AnchorTrigger.Retry; }
            return new AnchorTickResult(AnchorOutcome.EpochChangedInFlight, trigger);
        }
        // Both server times must parse, sent must not be earlier than received, and the anchor id
        // must be non-empty. Otherwise the request is dropped and backoff applies.
        if (!TryTicks(result.ServerReceivedAtUtc, out var receivedTicks)
            || !TryTicks(result.ServerSentAtUtc, out var sentTicks)
            || sentTicks < receivedTicks
            || result.AnchorId == Guid.Empty)
        {
            lock (_gate) _pending = null;
            return FailWithBackoff(trigger);
        }

        var anchor = new ServiceTimeAnchor(
            result.AnchorId,
            _attemptId,
            request.Epoch.ToString("D"),
            receivedTicks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sentTicks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            request.Q0,
            q1,
            _frequency,
            true);
        try
        {
            // An unpersisted proof must not count as held: the pending request (and its id) stays
            // alive for the next tick, which replays to the same anchor via the idempotency key.
            await _anchorStore.AppendAsync(new SeldeVel.Shared.Telemetry.Storage.AttemptTimeAnchorRecord(
                anchor.AnchorId, _attemptId, request.RequestId, anchor.EpochId, trigger.ToString(),
                request.Q0.ToString(System.Globalization.CultureInfo.InvariantCulture),
                q1.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _frequency.ToString(System.Globalization.CultureInfo.InvariantCulture),
                anchor.ReceivedUtcTicks, anchor.SentUtcTicks, DateTimeOffset.UtcNow)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Kept for diagnostics only. It is written outside the lock.
            LastPersistError = exception.GetType().Name + ": " + exception.Message;
            // Retries after the minimum delay without growing the backoff, and the pending id is
            // kept.
            return Fail(AnchorOutcome.NotPersisted, trigger, _policy.RetryMinimumMs);
        }

        lock (_gate)
        {
            // The anchor becomes visible only after it has been persisted. Success also resets the
            // backoff and schedules the next periodic anchor.
            _anchors.Add(anchor);
            _pending = null;
            _connected = true;
            _retryMs = _policy.RetryMinimumMs;
            _nextDueMs = _monotonicMs() + _policy.IntervalMs;
        }
        return new AnchorTickResult(AnchorOutcome.Recorded, trigger);
    }

    private AnchorTickResult FailWithBackoff(AnchorTrigger trigger)
    {
        lock (_gate)
        {
            _connected = false;
            // The current delay is used before doubling. For example, with a minimum of 500 and a
            // maximum of 8000, the waits are 500, 1000, 2000, 4000, 8000, 8000.
            var delay = _retryMs;
            _retryMs = Math.Min(_policy.RetryMaximumMs, _retryMs * 2);
            _nextDueMs = _monotonicMs() + delay;
        }
        return new AnchorTickResult(AnchorOutcome.Transient, trigger);
    }

    private AnchorTickResult Fail(AnchorOutcome outcome, AnchorTrigger trigger, long delayMs)
    {
        lock (_gate)
        {
            _connected = false;
            // Uses a fixed delay and leaves _retryMs unchanged.
            _nextDueMs = _monotonicMs() + delayMs;
        }
        return new AnchorTickResult(outcome, trigger);
    }

    private async Task TryJournalAsync(string code)
    {
        try { await _journal.RecordGapAsync(code).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
    }

    private static bool TryTicks(string? iso, out long ticks)
    {
        ticks = 0;
        // A timestamp without an offset is taken as UTC, and the result is normalised to UTC
        // ticks.
        if (iso is null || !DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed))
        {
            return false;
        }
        ticks = parsed.UtcTicks;
        return true;
    }

    // ---------------- background loop (post-commit side-by-side only; never in the QPC path) ----------------

    private readonly SemaphoreSlim _wake = new(0);
    private readonly SemaphoreSlim _tick = new(1, 1);
    private CancellationTokenSource? _loopStop;
    private Task? _loop;

    /// <summary>Runs the producer on a background loop until disposal; every wait is bounded.</summary>
    public void StartProducing()
    {
        // Once the loop exists, later calls do nothing.
        if (_loop is not null) return;
        Start();
        _loopStop = new CancellationTokenSource();
        var token = _loopStop.Token;
        _loop = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // Only cancellation ends the loop. Any other exception from a tick is swallowed so
                // the producer keeps running.
                try { await TickAsync(token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (Exception) { /* defensive: a tick must never end the producer */ }
                long delay;
                // The delay is zero when a trigger is queued. Otherwise the loop sleeps until due,
                // clamped to 10–1000 ms: due in 5000 ms waits 1000, and an overdue time waits 10.
                lock (_gate) delay = _immediate is not null ? 0 : Math.Clamp(_nextDueMs - _monotonicMs(), 10, 1000);
                // Each _wake release ends this wait early. Releases accumulate, so several signals
                // produce several quick ticks.
                try { await _wake.WaitAsync(TimeSpan.FromMilliseconds(delay), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        // Setting this first makes later ticks and notifications no-ops before the loop is
        // cancelled.
        lock (_gate) _stopped = true;
        _loopStop?.Cancel();
        if (_loop is not null)
        {
            // Waits for the loop to finish so that no tick is still running after disposal
            // returns.
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
            _loop = null;
        }
        _loopStop?.Dispose();
        _loopStop = null;
    }
}
