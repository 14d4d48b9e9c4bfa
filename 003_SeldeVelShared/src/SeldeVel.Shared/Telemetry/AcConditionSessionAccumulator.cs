/*
 * Folds a stream of AC condition frame slices into per-condition session evidence. Observe is
 * called once per slice: it compares the slice's epoch and sequence with the previous slice to
 * detect discontinuities, collects gap codes and the physics and replay flags, then routes each
 * signal value to a per-condition MutableAggregate. Signals missing from a slice are marked
 * absent. Snapshot can be taken at any time; it reads the shared counters to size each aggregate's
 * expected sample count and trailing gap.
 */
namespace SeldeVel.Shared.Telemetry;

/// <summary>Accumulates AC condition frame slices into per-signal session evidence, tracking epochs, sequence gaps and absences.</summary>
public sealed class AcConditionSessionAccumulator
{
    private readonly Dictionary<string, MutableAggregate> _signals = new(StringComparer.Ordinal);
    private readonly HashSet<Guid> _epochs = [];
    private readonly HashSet<string> _gaps = new(StringComparer.Ordinal);
    private Guid _lastEpoch;
    private long _lastSequence;
    private bool _physicsUnavailable;
    private bool _replayObserved;
    private long _slices;
    private long _slicesWithoutGapCodes;
    private long _missedBySequence;
    private long _firstSliceQpc;
    private long _lastSliceQpc;

    public void Observe(AcConditionFrameSlice slice)
    {
        ArgumentNullException.ThrowIfNull(slice);
        // Identity is validated before any state changes, so a rejected slice leaves the
        // accumulator exactly as it was.
        if (slice.SourceEpochId == Guid.Empty || slice.Sequence <= 0 || slice.ObservedQpc < 0) throw new ArgumentException("AC condition slice identity is invalid.", nameof(slice));
        var continuityRestarted = false;
        // On the first slice _lastEpoch is still empty, so no epoch change is reported.
        if (_lastEpoch != Guid.Empty && _lastEpoch != slice.SourceEpochId)
        {
            _gaps.Add("ac_condition_source_epoch_changed");
            continuityRestarted = true;
        }
        // Sequence continuity is checked only within one epoch, because a new epoch restarts
        // numbering. Example: last 5, next 9 gives a gap and adds 3 missed slices; a repeated or
        // backwards sequence flags the gap but adds nothing.
        if (_lastEpoch == slice.SourceEpochId && _lastSequence > 0 && slice.Sequence != _lastSequence + 1)
        {
            _gaps.Add("ac_condition_sequence_gap");
            continuityRestarted = true;
            if (slice.Sequence > _lastSequence + 1) _missedBySequence += slice.Sequence - _lastSequence - 1;
        }
        _lastEpoch = slice.SourceEpochId;
        _lastSequence = slice.Sequence;
        _epochs.Add(slice.SourceEpochId);
        _physicsUnavailable |= !slice.PhysicsAvailable;
        _replayObserved |= slice.Replay;
        // Blank or whitespace gap codes are ignored. hasGap decides whether this slice's absences
        // count as classified.
        var hasGap = slice.Gaps.Any(gap => !string.IsNullOrWhiteSpace(gap));
        foreach (var gap in slice.Gaps) if (!string.IsNullOrWhiteSpace(gap)) _gaps.Add(gap);
        // Captured while _slices is still zero, which is only true for the first accepted slice.
        if (_slices == 0) _firstSliceQpc = slice.ObservedQpc;
        _lastSliceQpc = slice.ObservedQpc;
        // Tracks which condition ids appeared in this slice. A repeated id within one slice
        // creates the aggregate once and then observes it again at the same qpc.
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in slice.Signals)
        {
            present.Add(value.ConditionId);
            if (!_signals.TryGetValue(value.ConditionId, out var aggregate))
            {
                // Receives the session counts from before this slice, because _slices is
                // incremented only at the end. A signal first seen on slice 4 therefore starts
                // with one gap already counted.
                aggregate = new MutableAggregate(value, slice.ObservedQpc, _firstSliceQpc, _slices, _slicesWithoutGapCodes);
                _signals.Add(value.ConditionId, aggregate);
                continue;
            }
            aggregate.Observe(value, slice.ObservedQpc, continuityRestarted);
        }
        // Aggregates created in this slice are in present, so they are never marked absent on
        // their first slice.
        foreach (var aggregate in _signals.Values) if (!present.Contains(aggregate.ConditionId)) aggregate.Absent(hasGap);
        // Counters advance last so that any aggregate created above saw only the preceding slices.
        _slices++;
        if (!hasGap) _slicesWithoutGapCodes++;
    }

    /// <summary>
    /// Expected samples equal accepted slices plus slices skipped by sequence. For example, 10
    /// slices with 3 skipped gives 13, raised to the aggregate's own sample count if that is
    /// higher. All lists are sorted ordinally for a stable output.
    /// </summary>
    public AcConditionSessionEvidence Snapshot() => new(_signals.Values.OrderBy(item => item.ConditionId, StringComparer.Ordinal).Select(item => item.Snapshot(_slices + _missedBySequence, _lastSliceQpc)).ToArray(), _epochs.Order().ToArray(), _gaps.Order(StringComparer.Ordinal).ToArray(), _physicsUnavailable, _replayObserved, HistoryExhaustive: false);

    /// <summary>
    /// The first value fixes source, unit, value kind and coverage. Later values that differ in any
    /// of these are counted but not folded in.
    /// </summary>
    private sealed class MutableAggregate(AcTypedConditionSignal value, long qpc, long firstSliceQpc, long precedingSlices, long precedingWithoutGapCodes)
    {
        private readonly string _source = value.Source;
        private readonly string _unit = value.Unit;
        private readonly AcSignalValueKind _kind = value.ValueKind;
        private readonly AcSignalCoverageKind _coverage = value.Coverage;
        private readonly double? _initialNumber = value.NumberValue;
        private readonly bool? _initialBoolean = value.BooleanValue;
        private double? _finalNumber = value.NumberValue;
        private double? _minimum = value.NumberValue;
        private double? _maximum = value.NumberValue;
        private bool? _finalBoolean = value.BooleanValue;
        private bool _seenTrue = value.BooleanValue == true;
        private bool _seenFalse = value.BooleanValue == false;
        private long _samples = 1;
        private long _changes;
        private readonly long _firstQpc = qpc;
        private long _lastQpc = qpc;
        private bool _conflict;
        /// <summary>
        /// Starts with one gap if slices preceded the signal's first appearance, and with one
        /// unclassified gap if any of those slices lacked gap codes. The longest gap starts as the
        /// time since the first slice.
        /// </summary>
        private long _gapCount = precedingSlices > 0 ? 1 : 0;
        private long _unclassifiedGapCount = precedingWithoutGapCodes > 0 ? 1 : 0;
        private long _longestGap = Math.Max(0, qpc - firstSliceQpc);
        private bool _inAbsence;

        public string ConditionId { get; } = value.ConditionId;

        /// <summary>
        /// Only the first slice of a run of absences counts. The run ends at the next Observe.
        /// </summary>
        public void Absent(bool classified)
        {
            if (_inAbsence) return;
            _inAbsence = true;
            _gapCount++;
            if (!classified) _unclassifiedGapCount++;
        }

        public void Observe(AcTypedConditionSignal value, long qpc, bool discontinuity)
        {
            _samples++;
            // Gaps are measured in qpc ticks between this signal's own successive observations.
            _longestGap = Math.Max(_longestGap, qpc - _lastQpc);
            _lastQpc = qpc;
            // Returning from an absence does not count again. A discontinuity while the signal was
            // continuously present adds one gap.
            if (_inAbsence) _inAbsence = false;
            else if (discontinuity) _gapCount++;
            // On a metadata mismatch the conflict flag is set, but samples and timing have already
            // been updated.
            if (value.Source != _source || value.Unit != _unit || value.ValueKind != _kind || value.Coverage != _coverage) { _conflict = true; return; }
            if (_kind == AcSignalValueKind.Number)
            {
                // A change is counted whenever the value differs from the previous one; for
                // example, 3, 3, 5 gives one change. Minimum and maximum rely on the value being
                // present.
                if (_finalNumber != value.NumberValue) _changes++;
                _finalNumber = value.NumberValue;
                _minimum = Math.Min(_minimum!.Value, value.NumberValue!.Value);
                _maximum = Math.Max(_maximum!.Value, value.NumberValue!.Value);
                return;
            }
            // Any kind other than Number is tracked through the boolean fields.
            if (_finalBoolean != value.BooleanValue) _changes++;
            _finalBoolean = value.BooleanValue;
            _seenTrue |= value.BooleanValue == true;
            _seenFalse |= value.BooleanValue == false;
        }

        /// <summary>
        /// The longest gap also covers the silence from this signal's last sample to the session's
        /// last slice.
        /// </summary>
        public AcConditionSignalAggregate Snapshot(long expectedSamples, long lastSliceQpc) => new(ConditionId, _source, _unit, _kind, _initialNumber, _finalNumber, _minimum, _maximum, _initialBoolean, _finalBoolean, _seenTrue, _seenFalse, _samples, _changes, _firstQpc, _lastQpc, _conflict, _coverage, Math.Max(expectedSamples, _samples), _gapCount, Math.Max(_longestGap, Math.Max(0, lastSliceQpc - _lastQpc)), _unclassifiedGapCount, HistoryExhaustive: false);
    }
}
