/*
 * Keeps a hash-linked, append-only event journal for one attempt and checks it again on demand.
 * OpenAsync loads the stored events, validates them with Analyze, and resumes the in-memory
 * sequence and last digest from the result. AppendAsync and the Record helpers chain each new
 * event to the previous one by including its digest. Analyze recomputes every link and digest in
 * sequence order, then derives agent epochs, gap codes and per-segment continuity breaks. Appends
 * are serialized by a semaphore, and the in-memory state only advances after the store write
 * succeeds.
 */
using System.Numerics;
using System.Text.Json;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Continuous is true exactly when Breaks is empty; Breaks holds distinct break codes such as
/// "qpc_regressed" or "gap:&lt;code&gt;".
/// </summary>
public sealed record AttemptJournalSegmentContinuity(
    Guid SegmentId,
    bool Continuous,
    IReadOnlyList<string> Breaks);

/// <summary>
/// When ChainValid is false, LastSequence and LastEventDigest describe the last event that passed
/// validation, and Segments is empty.
/// </summary>
public sealed record AttemptJournalAnalysis(
    bool ChainValid,
    string? ChainError,
    long LastSequence,
    string? LastEventDigest,
    IReadOnlyList<Guid> AgentEpochIds,
    IReadOnlyList<AttemptJournalSegmentContinuity> Segments,
    IReadOnlyList<string> Gaps);

public sealed class AttemptJournalCorruptedException : InvalidOperationException
{
    public AttemptJournalCorruptedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Append-only reporting and analysis chain. It is not, and never makes, a lap-trace commit claim.
/// </summary>
public sealed class AttemptJournal
{
    /// <summary>
    /// Part of every event digest preimage, so changing it makes every previously stored journal
    /// fail validation.
    /// </summary>
    private const string Schema = "seldevel-attempt-journal-v1";

    private readonly ILapTelemetryStore _store;
    private readonly AttemptJournalContext _context;
    private readonly Func<long> _qpc;
    private readonly Func<DateTimeOffset> _wallClock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Sequence of the last persisted event, 0 when the journal is empty; it and _previousDigest
    /// change only inside the gate after a successful store append.
    /// </summary>
    private long _sequence;
    private string? _previousDigest;

    private AttemptJournal(
        ILapTelemetryStore store,
        AttemptJournalContext context,
        Func<long> qpc,
        Func<DateTimeOffset> wallClock)
    {
        _store = store;
        _context = context;
        _qpc = qpc;
        _wallClock = wallClock;
    }

    public Guid AttemptId => _context.AttemptId;

    /// <summary>
    /// A non-empty journal whose last event came from a different agent epoch gets a
    /// RecoveryObservation appended before it is returned. For example, three events from epoch A
    /// reopened under epoch B yield event 4, which records A and lastKnownSequence 3.
    /// </summary>
    public static async Task<AttemptJournal> OpenAsync(
        ILapTelemetryStore store,
        AttemptJournalContext context,
        Func<long> qpc,
        Func<DateTimeOffset>? wallClock = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(qpc);
        // The boot epoch evidence must be a JSON object because it is hashed into every event
        // digest and copied into every entry.
        if (context.AttemptId == Guid.Empty || context.AgentEpochId == Guid.Empty
                                            || context.ParticipantGeneration < 0 || context.QpcFrequency <= 0
                                            || context.BootEpochEvidence.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("A complete attempt journal context is required.", nameof(context));
        }

        var journal = new AttemptJournal(store, context, qpc, wallClock ?? (() => DateTimeOffset.UtcNow));
        var events = await store.ListAttemptJournalEventsAsync(context.AttemptId).ConfigureAwait(false);
        var analysis = Analyze(events);
        // Refuses to extend a broken chain, since any new event would link to an unverified
        // digest.
        if (!analysis.ChainValid)
        {
            throw new AttemptJournalCorruptedException(analysis.ChainError ?? "The attempt journal chain is invalid.");
        }

        journal._sequence = analysis.LastSequence;
        journal._previousDigest = analysis.LastEventDigest;
        if (events.Count > 0 && events[^1].AgentEpochId != context.AgentEpochId)
        {
            await journal.AppendAsync(AttemptJournalEventTypes.RecoveryObservation, Payload(new
            {
                previousAgentEpochId = events[^1].AgentEpochId,
                lastKnownSequence = analysis.LastSequence,
                currentGenerationIdentitiesProven = "not_proven"
            })).ConfigureAwait(false);
        }

        return journal;
    }

    /// <summary>
    /// The digest covers the context fields, the event's own fields, the payload digest and the
    /// previous event's digest, so altering any stored event breaks every later link.
    /// </summary>
    public async Task<AttemptJournalReceipt> AppendAsync(
        string eventType,
        JsonElement payload,
        Guid? segmentId = null,
        Guid? lapId = null,
        IReadOnlyList<Guid>? anchorIds = null)
    {
        if (string.IsNullOrWhiteSpace(eventType))
        {
            throw new ArgumentException("An event type is required.", nameof(eventType));
        }

        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("The payload must be a JSON object.", nameof(payload));
        }

        // Serializes appends so that two callers cannot both read the same _sequence and
        // _previousDigest and produce a fork with duplicate sequence numbers.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The tick value is read after the gate is acquired, so ticks follow append order
            // within one agent epoch.
            var qpc = _qpc();
            if (qpc < 0)
            {
                throw new InvalidOperationException("QPC must be non-negative.");
            }

            // The payload is cloned so the stored entry does not depend on the lifetime of the
            // caller's JsonDocument.
            var normalizedPayload = payload.Clone();
            var sequence = _sequence + 1;
            var payloadDigest = CanonicalJson.Sha256Hex(normalizedPayload);
            // A null anchor list is hashed and stored as an empty list, so Analyze recomputes the
            // same digest.
            var anchors = anchorIds ?? [];
            var eventDigest = ComputeEventDigest(
                _context.AttemptId,
                _context.ParticipantGeneration,
                segmentId,
                lapId,
                _context.AgentEpochId,
                _context.BootEpochEvidence,
                sequence,
                eventType,
                qpc.ToString(),
                _context.QpcFrequency.ToString(),
                anchors,
                payloadDigest,
                _previousDigest);
            var entry = new AttemptJournalEventDto
            {
                EventId = Guid.NewGuid(),
                AttemptId = _context.AttemptId,
                ParticipantGeneration = _context.ParticipantGeneration,
                SegmentId = segmentId,
                LapId = lapId,
                AgentEpochId = _context.AgentEpochId,
                BootEpochEvidence = _context.BootEpochEvidence.Clone(),
                Sequence = sequence,
                EventType = eventType,
                QpcTicks = qpc.ToString(),
                QpcFrequency = _context.QpcFrequency.ToString(),
                WallClockUtcDiagnostic = _wallClock(),
                AnchorIds = anchors,
                PayloadDigest = payloadDigest,
                PreviousEventDigest = _previousDigest,
                EventDigest = eventDigest,
                Payload = normalizedPayload
            };

            // If the store throws, the fields below stay unchanged and the next append reuses the
            // same sequence and previous digest.
            await _store.AppendAttemptJournalEventAsync(entry).ConfigureAwait(false);
            _sequence = sequence;
            _previousDigest = eventDigest;
            return new AttemptJournalReceipt(entry.EventId, sequence, eventDigest);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<AttemptJournalReceipt> RecordSourceEpochChangedAsync(
        string source,
        string previousEpochId,
        string newEpochId,
        Guid? segmentId = null) => AppendAsync(AttemptJournalEventTypes.SourceEpochChanged, Payload(new
    {
        source,
        previousEpochId,
        newEpochId
    }), segmentId);

    public Task<AttemptJournalReceipt> RecordGapAsync(string code, Guid? segmentId = null, string? source = null) =>
        AppendAsync(AttemptJournalEventTypes.Gap, Payload(new { code, source }), segmentId);

    public Task<AttemptJournalReceipt> RecordLapCommitIntentAsync(
        Guid segmentId,
        Guid lapId,
        Guid operationId,
        string payloadDigestSha256) => AppendAsync(AttemptJournalEventTypes.LapCommitIntent, Payload(new
    {
        operationId,
        payloadDigestSha256
    }), segmentId, lapId);

    /// <summary>
    /// Only receipts for this attempt in the Durable or Recovered state are accepted; other states
    /// throw before anything is appended.
    /// </summary>
    public Task<AttemptJournalReceipt> RecordLapDurableAsync(CompetitiveLapCommitReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (receipt.AttemptId != _context.AttemptId ||
            receipt.State is not (CompetitiveLapRecoveryState.Durable or CompetitiveLapRecoveryState.Recovered))
        {
            throw new ArgumentException("A durable receipt for this attempt is required.", nameof(receipt));
        }

        return AppendAsync(AttemptJournalEventTypes.LapDurable, Payload(new
        {
            captureSequence = receipt.CaptureSequence,
            digestSha256 = receipt.DigestSha256,
            payloadDigestSha256 = receipt.PayloadDigestSha256,
            state = receipt.State.ToString()
        }), receipt.SegmentId, receipt.LapId);
    }

    public async Task<AttemptJournalAnalysis> AnalyzeAsync()
    {
        var events = await _store.ListAttemptJournalEventsAsync(_context.AttemptId).ConfigureAwait(false);
        return Analyze(events);
    }

    /// <summary>
    /// Events are re-sorted by Sequence, so the store's order does not matter. Validation stops at
    /// the first bad event, and the continuity data from earlier events is dropped from the result.
    /// </summary>
    public static AttemptJournalAnalysis Analyze(IReadOnlyList<AttemptJournalEventDto> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var agentEpochs = new List<Guid>();
        var gaps = new List<string>();
        var breaks = new Dictionary<Guid, List<string>>();
        var openSegments = new HashSet<Guid>();
        string? previousDigest = null;
        // Sequences must run 1, 2, 3 and so on without gaps. A list 1, 2, 2 fails on the third
        // item with "journal sequence 2 where 3 was expected".
        long expected = 1;
        AttemptJournalEventDto? previous = null;

        AttemptJournalAnalysis Invalid(string error) => new(
            false,
            error,
            previous?.Sequence ?? 0,
            previous?.EventDigest,
            agentEpochs,
            [],
            gaps);

        // With no segment, the code is added to every currently open segment, and nothing is
        // recorded if none are open. With a segment, only that one is marked, and it gets an entry
        // even if it was never opened. Each code is stored once per segment.
        void Break(Guid? segment, string code)
        {
            foreach (var owner in segment is { } id ? new[] { id } : openSegments.ToArray())
            {
                if (!breaks.TryGetValue(owner, out var values))
                {
                    breaks[owner] = values = [];
                }

                if (!values.Contains(code))
                {
                    values.Add(code);
                }
            }
        }

        foreach (var item in events.OrderBy(item => item.Sequence))
        {
            if (item.Sequence != expected)
            {
                return Invalid($"journal sequence {item.Sequence} where {expected} was expected");
            }

            // The first event must have a null predecessor digest, because previousDigest starts
            // as null.
            if (item.PreviousEventDigest != previousDigest)
            {
                return Invalid($"event {item.Sequence} does not link to its predecessor");
            }

            if (CanonicalJson.Sha256Hex(item.Payload) != item.PayloadDigest)
            {
                return Invalid($"event {item.Sequence} payload digest mismatch");
            }

            // The digest is rebuilt from the stored strings exactly as AppendAsync built it, so
            // any edited field or reordered link changes it.
            var digest = ComputeEventDigest(
                item.AttemptId,
                item.ParticipantGeneration,
                item.SegmentId,
                item.LapId,
                item.AgentEpochId,
                item.BootEpochEvidence,
                item.Sequence,
                item.EventType,
                item.QpcTicks,
                item.QpcFrequency,
                item.AnchorIds,
                item.PayloadDigest,
                item.PreviousEventDigest);
            if (digest != item.EventDigest)
            {
                return Invalid($"event {item.Sequence} digest mismatch");
            }

            if (previous is not null)
            {
                // A changed agent epoch breaks every open segment. Tick and frequency comparisons
                // only run within the same epoch, since counters from different runs are not
                // comparable.
                if (previous.AgentEpochId != item.AgentEpochId)
                {
                    Break(null, "agent_epoch_changed");
                }
                else
                {
                    // Ticks are stored as decimal strings, so they are parsed as BigInteger for a
                    // numeric comparison. A text comparison would place "900" after "1000".
                    if (BigInteger.Parse(item.QpcTicks) < BigInteger.Parse(previous.QpcTicks))
                    {
                        Break(null, "qpc_regressed");
                    }

                    if (item.QpcFrequency != previous.QpcFrequency)
                    {
                        Break(null, "qpc_frequency_changed");
                    }
                }
            }

            if (!agentEpochs.Contains(item.AgentEpochId))
            {
                agentEpochs.Add(item.AgentEpochId);
            }

            switch (item.EventType)
            {
                // An opened segment starts with an empty break list, so it is reported as
                // continuous unless a later break marks it. Closing it only stops global breaks
                // from reaching it.
                case AttemptJournalEventTypes.SegmentOpen when item.SegmentId is { } start:
                    openSegments.Add(start);
                    breaks.TryAdd(start, []);
                    break;
                case AttemptJournalEventTypes.SegmentClose when item.SegmentId is { } finish:
                    openSegments.Remove(finish);
                    break;
                case AttemptJournalEventTypes.SourceEpochChanged:
                    Break(item.SegmentId, "source_epoch_changed");
                    break;
                case AttemptJournalEventTypes.Gap:
                    // A gap without a string "code" property is counted as "unspecified". The gaps
                    // list keeps repeated codes, while per-segment breaks are deduplicated.
                    var code = item.Payload.TryGetProperty("code", out var codeValue) &&
                               codeValue.ValueKind == JsonValueKind.String
                        ? codeValue.GetString()
                        : "unspecified";
                    gaps.Add(code!);
                    Break(item.SegmentId, "gap:" + code);
                    break;
            }

            previous = item;
            previousDigest = item.EventDigest;
            expected++;
        }

        // The result includes every segment that was opened or named by a segment-specific break,
        // including segments that were never closed.
        var continuity = breaks
            .Select(item => new AttemptJournalSegmentContinuity(item.Key, item.Value.Count == 0, item.Value))
            .ToArray();

        return new AttemptJournalAnalysis(
            true,
            null,
            previous?.Sequence ?? 0,
            previous?.EventDigest,
            agentEpochs,
            continuity,
            gaps);
    }

    private static string ComputeEventDigest(
        Guid attemptId,
        long participantGeneration,
        Guid? segmentId,
        Guid? lapId,
        Guid agentEpochId,
        JsonElement bootEpochEvidence,
        long sequence,
        string eventType,
        string qpcTicks,
        string qpcFrequency,
        IReadOnlyList<Guid> anchorIds,
        string payloadDigest,
        string? previousDigest)
    {
        // Sequence, generation and tick values are written as strings, so the preimage carries no
        // JSON number formatting and large counters keep their exact value.
        var preimage = JsonSerializer.SerializeToElement(new
        {
            schema = Schema,
            attemptId,
            participantGeneration = participantGeneration.ToString(),
            segmentId,
            lapId,
            agentEpochId,
            bootEpochEvidence,
            sequence = sequence.ToString(),
            eventType,
            qpcTicks,
            qpcFrequency,
            anchorIds,
            payloadDigest,
            previousDigest
        });
        return CanonicalJson.Sha256Hex(preimage);
    }

    /// <summary>
    /// Serializes an anonymous object with default options, so JSON property names match the
    /// declared member names.
    /// </summary>
    private static JsonElement Payload(object value) => JsonSerializer.SerializeToElement(value);
}
