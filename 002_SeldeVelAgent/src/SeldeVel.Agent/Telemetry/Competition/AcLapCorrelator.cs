/*
 * Matches a CSP lap-completed callback with a shared-memory lap transition that carries the same
 * key of segment, provider lap count and official lap time, and turns the pair into one correlated
 * lap with a new lap id and the next capture sequence. Each observation is validated, then checked
 * against closed laps and against pending entries on its own side, where it is classed as a
 * duplicate or a conflict; otherwise it waits as pending until its counterpart arrives and
 * TryCorrelateLocked closes the key. All state is guarded by one lock, and each rejection or
 * duplicate is appended as a diagnostic. Snapshot and the restoring constructor carry the segment,
 * the sequence counter and the closed identities forward, while a corroborated boundary drops
 * pending work and opens a new segment id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Pairs an AC competition callback with an SHM real-lap transition by provider
/// lap count and official lap time.
/// </summary>
public sealed class AcLapCorrelator
{
    /// <summary>
    /// Every lap identity and diagnostic produced here belongs to this attempt; a restored state
    /// from another attempt is refused.
    /// </summary>
    private readonly Guid _attemptId;
    private readonly object _gate = new();
    private readonly Dictionary<LapTuple, AcCspLapCompletedRaw> _pendingCallbacks = [];
    private readonly Dictionary<LapTuple, AcShmLapTransition> _pendingTransitions = [];
    /// <summary>
    /// Closed laps keyed by tuple including the segment id, so identities from earlier segments
    /// stay recorded and cannot collide with keys in the current segment.
    /// </summary>
    private readonly Dictionary<LapTuple, AcCorrelatedLapIdentity> _completed = [];
    private readonly List<AcLapCorrelationDiagnostic> _diagnostics = [];
    private Guid _segmentId;
    /// <summary>
    /// Last capture sequence issued; the next correlated lap takes the incremented value, so a
    /// fresh correlator numbers laps from 1.
    /// </summary>
    private long _captureSequence;

    public AcLapCorrelator(Guid attemptId, AcLapCorrelatorState? restored = null)
    {
        if (attemptId == Guid.Empty)
        {
            throw new ArgumentException("AttemptId is required.", nameof(attemptId));
        }

        _attemptId = attemptId;
        if (restored is null)
        {
            _segmentId = Guid.NewGuid();
            return;
        }

        // The digest check requires exactly 64 lowercase hex characters, the form CallbackDigest
        // produces from a SHA-256 hash.
        if (restored.AttemptId != attemptId
            || restored.SegmentId == Guid.Empty
            || restored.LastCaptureSequence < 0
            || restored.Completed.Any(item => item.SegmentId == Guid.Empty
                || item.LapId == Guid.Empty
                || item.CaptureSequence <= 0
                || item.ProviderLapCount < 0
                || item.OfficialLapTimeMs <= 0
                || item.CallbackEvidenceDigest.Length != 64
                || !item.CallbackEvidenceDigest.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new InvalidDataException("The restored AC lap correlation state is invalid.");
        }

        _segmentId = restored.SegmentId;
        _captureSequence = restored.LastCaptureSequence;
        var laps = new HashSet<Guid>();
        var sequences = new HashSet<long>();
        // Replays closed laps in sequence order and refuses a repeated tuple, lap id or capture
        // sequence, or any sequence above the stored counter; for example, LastCaptureSequence 3
        // with an item at sequence 4 throws.
        foreach (var item in restored.Completed.OrderBy(item => item.CaptureSequence))
        {
            var tuple = new LapTuple(item.SegmentId, item.ProviderLapCount, item.OfficialLapTimeMs);
            if (!_completed.TryAdd(tuple, item) || !laps.Add(item.LapId)
                || !sequences.Add(item.CaptureSequence) || item.CaptureSequence > _captureSequence)
            {
                throw new InvalidDataException("The restored AC lap identities conflict with their sequence.");
            }
        }
    }

    public Guid AttemptId => _attemptId;
    public Guid SegmentId { get { lock (_gate) { return _segmentId; } } }
    public IReadOnlyList<AcLapCorrelationDiagnostic> Diagnostics { get { lock (_gate) { return [.. _diagnostics]; } } }
    public IReadOnlyList<AcPendingLapCorrelation> Pending
    {
        get
        {
            lock (_gate)
            {
                // Each key appears once, with flags telling which side (callback, transition or
                // both) is still waiting.
                return _pendingCallbacks.Keys.Union(_pendingTransitions.Keys).Where(key => key.SegmentId == _segmentId)
                    .OrderBy(key => key.ProviderLapCount).ThenBy(key => key.OfficialLapTimeMs)
                    .Select(key => new AcPendingLapCorrelation(
                        key.ProviderLapCount,
                        key.OfficialLapTimeMs,
                        _pendingCallbacks.ContainsKey(key),
                        _pendingTransitions.ContainsKey(key))).ToArray();
            }
        }
    }

    public AcLapCorrelationResult ObserveCsp(CspCompetitionObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // Only lap_completed_raw messages are parsed; other CSP messages become rejections rather
        // than exceptions.
        if (!string.Equals(observation.MessageType, "lap_completed_raw", StringComparison.Ordinal))
        {
            return Reject("CSP_MESSAGE_NOT_LAP", csp: observation.Sequence);
        }

        AcCspLapCompletedRaw callback;
        // Parse failures of the listed kinds become a CSP_LAP_PAYLOAD_INVALID rejection; any other
        // exception type propagates to the caller.
        try { callback = ParseCallback(observation); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or OverflowException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Reject("CSP_LAP_PAYLOAD_INVALID", csp: observation.Sequence);
        }

        return ObserveCsp(callback);
    }

    public AcLapCorrelationResult ObserveCsp(AcCspLapCompletedRaw callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        lock (_gate)
        {
            if (!Valid(callback))
            {
                return RejectLocked("CSP_LAP_PAYLOAD_INVALID", callback.LapCountRaw,
                    callback.LapTimeMs, callback.Sequence);
            }

            var key = new LapTuple(_segmentId, callback.LapCountRaw, callback.LapTimeMs);
            if (_completed.TryGetValue(key, out var completed))
            {
                // A callback for a closed lap counts as a harmless repeat only if its epoch and
                // evidence digest match; the callback sequence is left out, so a redelivery with a
                // new sequence is still a duplicate.
                var same = completed.AppEpochId == callback.AppEpochId
                    && completed.CallbackEvidenceDigest == CallbackDigest(callback);
                return DiagnoseLocked(same ? AcLapCorrelationOutcome.Duplicate : AcLapCorrelationOutcome.Rejected,
                    same ? "CSP_CALLBACK_REPEATED" : "CSP_CALLBACK_CONFLICTS_WITH_CLOSED_LAP",
                    key, callback.Sequence, completed.ShmSequence);
            }

            if (_pendingCallbacks.TryGetValue(key, out var existing))
            {
                // Equivalence compares epoch, lap time, lap count and digest, but not the callback
                // sequence.
                var same = Equivalent(existing, callback);
                return DiagnoseLocked(same ? AcLapCorrelationOutcome.Duplicate : AcLapCorrelationOutcome.Rejected,
                    same ? "CSP_CALLBACK_REPEATED" : "CSP_CALLBACK_CONFLICT", key, csp: callback.Sequence);
            }

            _pendingCallbacks.Add(key, callback with
            {
                // Adopt private immutable JSON snapshots so later use of the
                // caller's callback cannot replace validated evidence.
                ValidRaw = callback.ValidRaw.Clone(),
                CutsRaw = callback.CutsRaw.Clone(),
                ObservedControls = callback.ObservedControls.Clone(),
                Utf8Envelope = callback.Utf8Envelope.ToArray()
            });
            return TryCorrelateLocked(key);
        }
    }

    public AcLapCorrelationResult ObserveShm(AcShmLapTransition transition)
    {
        ArgumentNullException.ThrowIfNull(transition);
        lock (_gate)
        {
            if (!Valid(transition))
            {
                return RejectLocked("SHM_TRANSITION_INVALID", transition.CurrentLapCount,
                    transition.LastLapTimeMs, shm: transition.Sequence);
            }

            var key = new LapTuple(_segmentId, transition.CurrentLapCount, transition.LastLapTimeMs);
            if (_completed.TryGetValue(key, out var completed))
            {
                // Unlike callbacks, a repeated SHM transition must match both the source epoch and
                // the exact sequence of the one that closed the lap.
                var same = completed.ShmSourceEpochId == transition.SourceEpochId
                    && completed.ShmSequence == transition.Sequence;
                return DiagnoseLocked(same ? AcLapCorrelationOutcome.Duplicate : AcLapCorrelationOutcome.Rejected,
                    same ? "SHM_TRANSITION_REPEATED" : "SHM_TRANSITION_CONFLICTS_WITH_CLOSED_LAP",
                    key, completed.CspSequence, transition.Sequence);
            }

            if (_pendingTransitions.TryGetValue(key, out var existing))
            {
                // Any pending transition that differs from the stored one under == is reported as
                // a conflict and the stored one is kept.
                var same = existing == transition;
                return DiagnoseLocked(same ? AcLapCorrelationOutcome.Duplicate : AcLapCorrelationOutcome.Rejected,
                    same ? "SHM_TRANSITION_REPEATED" : "SHM_TRANSITION_CONFLICT", key, shm: transition.Sequence);
            }

            _pendingTransitions.Add(key, transition);
            return TryCorrelateLocked(key);
        }
    }

    public AcLapCorrelationResult ObserveForceClose(int providerLapCount, int? observedLapTimeMs = null)
    {
        lock (_gate) // Exact force-close diary claims can never occupy the competitive lap domain.
        {
            // The count and optional time only fill the diagnostic; nothing is stored pending or
            // closed.
            return RejectLocked("DIARY_FORCE_CLOSE_NOT_COMPETITIVE", providerLapCount, observedLapTimeMs);
        }
    }

    /// <summary>
    /// Starts a new segment only across a corroborated CSP+SHM boundary. Incomplete
    /// pending work is discarded; an uncorroborated boundary leaves the segment intact.
    /// </summary>
    public Guid BeginCorroboratedSegment(
        AcSegmentBoundaryKind kind,
        bool cspBoundaryObserved,
        bool shmBoundaryObserved,
        bool processIdentityChanged = false)
    {
        lock (_gate)
        {
            // A process change needs only processIdentityChanged; every other kind needs both
            // sides, e.g. CSP observed with SHM not observed leaves the segment unchanged.
            var corroborated = kind == AcSegmentBoundaryKind.ProcessChanged
                ? processIdentityChanged : cspBoundaryObserved && shmBoundaryObserved;
            if (!corroborated)
            {
                // Zero count and time become nulls in the diagnostic, so this entry carries only
                // the current segment id.
                DiagnoseLocked(AcLapCorrelationOutcome.Rejected, "SEGMENT_BOUNDARY_UNCORROBORATED",
                    new LapTuple(_segmentId, 0, 0));
                return _segmentId;
            }

            // Discard diagnostics are written before the segment id changes, so they name the
            // segment the pending laps belonged to.
            foreach (var key in _pendingCallbacks.Keys.Union(_pendingTransitions.Keys).Distinct())
            {
                AddDiagnosticLocked(new AcLapCorrelationDiagnostic("PENDING_LAP_DISCARDED_AT_SEGMENT_BOUNDARY",
                    _segmentId, key.ProviderLapCount, key.OfficialLapTimeMs));
            }

            // Only pending entries are cleared; closed laps and the capture sequence counter carry
            // over into the new segment.
            _pendingCallbacks.Clear();
            _pendingTransitions.Clear();
            _segmentId = Guid.NewGuid();
            return _segmentId;
        }
    }

    public AcLapCorrelatorState Snapshot()
    {
        lock (_gate)
        {
            // Completed laps are emitted in capture-sequence order, the order the restoring
            // constructor replays them in.
            return new AcLapCorrelatorState(_attemptId, _segmentId, _captureSequence,
                [.. _completed.Values.OrderBy(item => item.CaptureSequence)]);
        }
    }

    private AcLapCorrelationResult TryCorrelateLocked(in LapTuple key)
    {
        // Correlation needs both sides under the same key; with either missing the caller gets
        // Pending and the entry stays stored.
        if (!_pendingCallbacks.TryGetValue(key, out var callback)
            || !_pendingTransitions.TryGetValue(key, out var transition))
        {
            return new(AcLapCorrelationOutcome.Pending);
        }

        // Both pending entries are removed before the identity is added, so a closed key is never
        // pending and closed at once.
        _pendingCallbacks.Remove(key);
        _pendingTransitions.Remove(key);
        var lapId = Guid.NewGuid();
        // The stored identity keeps the digest instead of the raw callback, which lets later
        // repeats be compared after the JSON payloads are gone.
        var identity = new AcCorrelatedLapIdentity(
            key.SegmentId, lapId, ++_captureSequence, key.ProviderLapCount, key.OfficialLapTimeMs,
            callback.AppEpochId, callback.Sequence, CallbackDigest(callback),
            transition.SourceEpochId, transition.Sequence);
        _completed.Add(key, identity);
        var lap = new AcCorrelatedLap(
            _attemptId, identity.SegmentId, identity.LapId, identity.CaptureSequence,
            identity.ProviderLapCount, identity.OfficialLapTimeMs, transition, callback,
            "OBSERVED_CORROBORATED_CROSSING");
        return new(AcLapCorrelationOutcome.Correlated, lap);
    }

    private AcLapCorrelationResult Reject(string code, int? count = null, int? time = null,
        long? csp = null, long? shm = null)
    {
        // Takes the lock for callers outside it, such as the parse-failure paths of ObserveCsp.
        lock (_gate) { return RejectLocked(code, count, time, csp, shm); }
    }

    private AcLapCorrelationResult RejectLocked(string code, int? count,
        int? time, long? csp = null, long? shm = null)
    {
        return DiagnoseLocked(AcLapCorrelationOutcome.Rejected, code,
            new LapTuple(_segmentId, count ?? 0, time ?? 0), csp, shm);
    }

    private AcLapCorrelationResult DiagnoseLocked(AcLapCorrelationOutcome outcome, string code,
        in LapTuple key, long? csp = null, long? shm = null)
    {
        // Zero is written as null, so a genuine provider lap count of 0 also shows as null in
        // diagnostics.
        var diagnostic = new AcLapCorrelationDiagnostic(code, _segmentId,
            key.ProviderLapCount == 0 ? null : key.ProviderLapCount,
            key.OfficialLapTimeMs == 0 ? null : key.OfficialLapTimeMs, csp, shm);
        AddDiagnosticLocked(diagnostic);
        return new(outcome, null, diagnostic);
    }

    private void AddDiagnosticLocked(AcLapCorrelationDiagnostic diagnostic) => _diagnostics.Add(diagnostic);

    /// <summary>
    /// A transition must advance exactly one lap: previous 4 to current 5 passes, previous 4 to
    /// current 6 fails.
    /// </summary>
    private static bool Valid(AcShmLapTransition value)
        => value.SourceEpochId != Guid.Empty && value.Sequence > 0 && value.ReceivedQpc >= 0
        && value.PreviousLapCount >= 0 && value.CurrentLapCount == value.PreviousLapCount + 1
        && value.LastLapTimeMs > 0 && !string.IsNullOrWhiteSpace(value.CarId)
        && !string.IsNullOrWhiteSpace(value.TrackId) && !string.IsNullOrWhiteSpace(value.ProcessIdentity);

    /// <summary>
    /// Only car index 0 is accepted; validRaw and cutsRaw may be any defined JSON value, but
    /// observed controls must be an object.
    /// </summary>
    private static bool Valid(AcCspLapCompletedRaw value)
        => !string.IsNullOrWhiteSpace(value.AppEpochId) && value.Sequence > 0 && value.ReceivedQpc >= 0
        && value.CarIndex == 0 && value.LapTimeMs > 0 && value.LapCountRaw >= 0
        && value.ValidRaw.ValueKind != JsonValueKind.Undefined
        && value.CutsRaw.ValueKind != JsonValueKind.Undefined
        && value.ObservedControls.ValueKind == JsonValueKind.Object
        && value.Utf8Envelope.Length > 0;

    private static bool Equivalent(AcCspLapCompletedRaw left, AcCspLapCompletedRaw right)
        => left.AppEpochId == right.AppEpochId && left.LapTimeMs == right.LapTimeMs
        && left.LapCountRaw == right.LapCountRaw
        && CallbackDigest(left) == CallbackDigest(right);

    private static AcCspLapCompletedRaw ParseCallback(CspCompetitionObservation observation)
    {
        // Elements are cloned and the envelope bytes copied because the parsed document is
        // disposed when this method returns.
        using var document = JsonDocument.Parse(observation.Utf8Envelope);
        var root = document.RootElement;
        var payload = root.GetProperty("payload");
        return new(observation.AppEpochId, observation.Sequence, observation.ReceivedQpc,
            payload.GetProperty("carIndex").GetInt32(), payload.GetProperty("lapTimeMs").GetInt32(),
            payload.GetProperty("lapCountRaw").GetInt32(), payload.GetProperty("validRaw").Clone(),
            payload.GetProperty("cutsRaw").Clone(), payload.GetProperty("observed").Clone(),
            observation.Utf8Envelope.ToArray());
    }

    private static string CallbackDigest(AcCspLapCompletedRaw callback)
    {
        // The digest covers the canonical JSON of cutsRaw, observed and validRaw in a fixed
        // property order, so identical evidence hashes the same however it was formatted.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            // Callback sequences are diagnostic only and stay out of the digest.
            writer.WritePropertyName("cutsRaw"); WriteCanonical(writer, callback.CutsRaw);
            writer.WritePropertyName("observed"); WriteCanonical(writer, callback.ObservedControls);
            writer.WritePropertyName("validRaw"); WriteCanonical(writer, callback.ValidRaw);
            writer.WriteEndObject();
        }
        // Lowercase hex of the 32-byte hash gives the 64-character form that the restoring
        // constructor requires.
        return Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant();
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
        => CanonicalJson.Write(writer, value);

    /// <summary>
    /// Value equality over all three fields makes this usable as the dictionary key, so the same
    /// count and time in another segment is a different key.
    /// </summary>
    private readonly record struct LapTuple(Guid SegmentId, int ProviderLapCount, int OfficialLapTimeMs);
}
