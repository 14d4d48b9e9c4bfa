/*
 * Measures, one lap at a time, how fully each configured channel was sampled between an open and a
 * close timestamp in QPC ticks. Begin resets every counter and opens the lap. Observe takes
 * samples in time order, and Complete accounts the trailing gaps, builds the summary and closes
 * the lap, so the same instance can be reused with another Begin. Per-channel state lives in
 * parallel arrays indexed like config.Channels.
 */
namespace SeldeVel.Shared.Telemetry.Coverage;

public sealed class LapCoverageAccumulator
{
    /// <summary>
    /// Limits the distinct source epochs recorded per lap; a ninth distinct epoch only sets the
    /// overflow flag.
    /// </summary>
    private const int MaxEpochs = 8;
    private readonly LapCoverageConfig _config;
    private readonly int _count;
    private readonly LapChannelMask[] _required;
    private readonly long[] _observed;
    private readonly long[] _lastObserved;
    private readonly long[] _firstObserved;
    private readonly long[] _longest;
    private readonly long[] _gapCount;
    private readonly long[] _unclassified;
    /// <summary>
    /// Holds the total disturbance count at the moment each channel was last seen, so a later
    /// difference shows that a disturbance happened during that channel's gap.
    /// </summary>
    private readonly long[] _disturbanceAtLast;
    private readonly Guid[] _epochs = new Guid[MaxEpochs];
    private int _epochCount;
    private bool _epochOverflow;
    private bool _conflict;
    private bool _replay;
    private bool _open;
    private long _openQpc;
    private long _lastQpc;
    private long _lastSequence;
    private long _samples;
    private long _disturbances;
    private Guid _lastEpoch;
    
    public long LastQpc => _lastQpc;

    public LapCoverageConfig Config => _config;

    public bool IsOpen => _open;

    public LapCoverageAccumulator(LapCoverageConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        config.Validate();
        _config = config;
        _count = config.Channels.Count;
        _required = config.Channels.Select(item => item.RequiredMask).ToArray();
        _observed = new long[_count];
        _lastObserved = new long[_count];
        _firstObserved = new long[_count];
        _longest = new long[_count];
        _gapCount = new long[_count];
        _unclassified = new long[_count];
        _disturbanceAtLast = new long[_count];
    }

    public void Begin(long openQpc)
    {
        if (openQpc < 0) throw new ArgumentOutOfRangeException(nameof(openQpc));
        Array.Clear(_observed);
        Array.Clear(_lastObserved);
        Array.Clear(_firstObserved);
        Array.Clear(_longest);
        Array.Clear(_gapCount);
        Array.Clear(_unclassified);
        Array.Clear(_disturbanceAtLast);
        _epochCount = 0;
        _epochOverflow = _conflict = _replay = false;
        _openQpc = _lastQpc = openQpc;
        _lastSequence = 0;
        _samples = _disturbances = 0;
        _lastEpoch = Guid.Empty;
        _open = true;
    }

    public void Observe(in LapCoverageSample sample)
    {
        if (!_open) return;
        // A timestamp that goes back, or a repeated or backward sequence within the same epoch,
        // only sets the conflict flag and changes no counters.
        if (sample.Qpc < _lastQpc || (_samples > 0 && sample.SourceEpochId == _lastEpoch && sample.Sequence <= _lastSequence))
        {
            _conflict = true;
            return;
        }
        var disturbance = false;
        // The first sample just registers its epoch. After that, a new epoch or a skipped sequence
        // number within one epoch (41 then 43) counts as a disturbance.
        if (_samples == 0) AddEpoch(sample.SourceEpochId);
        else if (sample.SourceEpochId != _lastEpoch)
        {
            disturbance = true;
            AddEpoch(sample.SourceEpochId);
        }
        else if (sample.Sequence != _lastSequence + 1) disturbance = true;
        if (!sample.PhysicsAvailable) disturbance = true;
        if (sample.Replay)
        {
            disturbance = true;
            _replay = true;
        }
        if (disturbance) _disturbances++;
        _samples++;
        _lastQpc = sample.Qpc;
        _lastSequence = sample.Sequence;
        _lastEpoch = sample.SourceEpochId;
        for (var index = 0; index < _count; index++)
        {
            var required = _required[index];
            // A zero mask means the channel depends only on physics being available; otherwise
            // every bit of the mask must be published in this sample.
            var observed = required == 0 ? sample.PhysicsAvailable : (sample.Published & required) == required;
            if (!observed) continue;
            var first = _observed[index] == 0;
            var previous = first ? _openQpc : _lastObserved[index];
            // The gap before a channel's first sample is measured from the open time and is
            // explained if any disturbance has happened so far. A later gap is explained only if
            // the total changed since the channel was last seen. The total already includes this
            // sample's own disturbance.
            var explained = first ? _disturbances > 0 : _disturbances != _disturbanceAtLast[index];
            AccountGap(index, sample.Qpc - previous, explained);
            if (first) _firstObserved[index] = sample.Qpc;
            _observed[index]++;
            _lastObserved[index] = sample.Qpc;
            _disturbanceAtLast[index] = _disturbances;
        }
    }

    public LapCoverageSummary Complete(long closeQpc)
    {
        if (!_open) throw new InvalidOperationException("No coverage lap is open.");
        if (closeQpc < _lastQpc)
        {
            _conflict = true;
            closeQpc = _lastQpc;
        }
        // This is the ceiling of the span over the interval, plus one for the sample at open. For
        // example, 100 ticks at 30 ticks per sample gives 129/30 = 4, so 5 samples are expected;
        // the reported value is never below the observed count.
        var expected = (closeQpc - _openQpc + _config.ExpectedSampleIntervalQpcTicks - 1) / _config.ExpectedSampleIntervalQpcTicks + 1;
        var channels = new LapCoverageChannelResult[_count];
        var missingOpen = false;
        for (var index = 0; index < _count; index++)
        {
            var observed = _observed[index] > 0;
            var last = observed ? _lastObserved[index] : _openQpc;
            var explained = observed ? _disturbances != _disturbanceAtLast[index] : _disturbances > 0;
            AccountGap(index, closeQpc - last, explained);
            missingOpen |= !observed;
            var spec = _config.Channels[index];
            channels[index] = new LapCoverageChannelResult(spec.ChannelId, spec.Unit, spec.Source, _observed[index], Math.Max(expected, _observed[index]), _gapCount[index],
                            _longest[index], _unclassified[index], observed && _firstObserved[index] - _openQpc <= _config.GapThresholdQpcTicks, observed && closeQpc - _lastObserved[index] <= _config.GapThresholdQpcTicks);
        }
        // Conflict overrides every other state. Otherwise the lap is incomplete if it had no
        // samples, a channel was never seen, replay was involved, more than one epoch appeared, or
        // the epoch list overflowed.
        var state = _conflict ? LapCoverageState.Conflict : (_samples == 0 || missingOpen || _replay || _epochCount > 1 || _epochOverflow) ? LapCoverageState.Incomplete : LapCoverageState.Complete;
        var complete = new LapCoverageSummary(state, channels, _epochs.Take(_epochCount).ToArray(), _openQpc, closeQpc, _samples, _disturbances);
        _open = false;
        return complete;
    }

    private void AccountGap(int index, long delta, bool explained)
    {
        // The longest gap is updated for every delta, but only deltas above the threshold count as
        // gaps, and those without a disturbance are also counted as unclassified.
        if (delta < 0) delta = 0;
        if (delta > _longest[index]) _longest[index] = delta;
        if (delta <= _config.GapThresholdQpcTicks) return;
        _gapCount[index]++;
        if (!explained) _unclassified[index]++;
    }

    private void AddEpoch(Guid epoch)
    {
        for (var index = 0; index < _epochCount; index++) if (_epochs[index] == epoch) return;
        if (_epochCount == MaxEpochs) _epochOverflow = true;
        else _epochs[_epochCount++] = epoch;
    }
}
