/*
 * Turns per-frame lap telemetry into analysis results: mini-sector timing bins, a time delta
 * between two laps, corners found from lateral-acceleration peaks, a per-corner comparison against
 * a reference lap, a theoretical best lap, simple math channels and channel statistics. Several
 * paths map a distance coordinate to a value through the shared binary-search Interpolate, which
 * clamps to the end values outside the sampled range. When TelemetryObservations.IsExplicit
 * reports explicit observations, the public methods take stricter paths. These check channel masks
 * and finite values per frame, and they return empty results or NaN instead of clamping past the
 * observed span. ComputeMiniSectors output feeds ComputeTheoreticalBest, and DetectCorners output
 * feeds BuildCornerDebrief.
 */
namespace SeldeVel.Shared.Telemetry.Analysis;

public static class TelemetryAnalysisEngine
{
    /// <summary>
    /// Default bin count for ComputeMiniSectors; with the default three sectors it gives 8 bins per
    /// sector group.
    /// </summary>
    public const int DefaultMiniSectorCount = 24;

    /// <summary>
    /// All observed intrinsic lap-position bins use the same official lap interval
    /// and the same real LapDistance/LapDist axis as corners and deltas.
    /// ISpline/spline is conversion only, never a candidate lap clock.
    /// </summary>
    private static MiniSectorResult ObservedMiniSectors(
        IReadOnlyList<TelemetryFrameSlim> frames,
        int count,
        int sectors,
        double? length,
        int officialMs)
    {
        // NaN passes the pattern test because every comparison with NaN is false, so the IsFinite
        // check is what rejects it.
        if (length is null or <= 0 || !double.IsFinite(length.Value))
            return Unavailable("spline_length_unknown", length);
        // The official lap time closes the last bin, so without it the final duration has no
        // anchor.
        if (officialMs <= 0)
            return Unavailable("lap_time_unknown", length);
        if (!TelemetryObservations.TryAxis(frames, out _, true) ||
            !TelemetryObservations.Complete(frames, LapChannelMask.LapTime, true))
            return Unavailable("sample_observation_missing", length);

        // The clock must start at zero or above, never decrease and never pass officialMs; equal
        // successive values are accepted. Starting at -1 lets a first frame at 0 pass.
        var previousClock = -1;
        foreach (var frame in frames)
        {
            if (frame.CurrentLapTimeMs < 0 || frame.CurrentLapTimeMs < previousClock || frame.CurrentLapTimeMs > officialMs)
                return Unavailable("lap_clock_invalid", length);
            previousClock = frame.CurrentLapTimeMs;
        }

        // Parallel arrays for Interpolate, whose binary search relies on the axis being in
        // ascending order, which is why TryAxis is checked first.
        var axis = frames.Select(f => f.DistanceMeters).ToArray();
        var clocks = frames.Select(f => (float)f.CurrentLapTimeMs).ToArray();
        // boundaries[0] stays 0 from array initialization, so the first bin starts at lap clock
        // zero and the last ends at officialMs; only interior boundaries are interpolated.
        // Example: count 24 and length 4800 m put the first interior target at 200 m.
        var boundaries = new int[count + 1];
        boundaries[^1] = officialMs;
        for (var i = 1; i < count; i++)
        {
            var target = (float)(length.Value * i / count);
            // A target outside the observed distances would be clamped to an end clock by
            // Interpolate, so the whole result becomes unavailable instead.
            if (target < axis[0] || target > axis[^1]) return Unavailable("spline_span_incomplete", length);
            boundaries[i] = (int)Math.Round(Interpolate(axis, clocks, target));
        }

        var bins = new List<MiniSectorBin>(count);
        // Integer division sends the remainder to the last group: count 10 with 3 sectors gives
        // perSector 3, and bin index 9 computes group 4, which Math.Min caps to 3.
        var perSector = Math.Max(1, count / sectors);
        for (var i = 0; i < count; i++)
        {
            var duration = boundaries[i + 1] - boundaries[i];
            // A bin can come out at zero when two interpolated boundaries round to the same
            // millisecond or the clock stalls across a bin; one such bin makes the result
            // unavailable.
            if (duration <= 0) return Unavailable("lap_clock_insufficient", length);
            bins.Add(new MiniSectorBin
            {
                Index = i + 1,
                StartNorm = (float)i / count,
                EndNorm = (float)(i + 1) / count,
                TimeMs = duration,
                SectorGroup = Math.Min(sectors, i / perSector + 1)
            });
        }

        // The grid length is recorded so ComputeTheoreticalBest can refuse to combine laps binned
        // on different spline lengths.
        return new MiniSectorResult { Bins = bins, UsesOfficialLapBounds = true, GridLengthMeters = length };
    }

    /// <summary>
    /// Returns true only when the corner span lies inside the frames' distance range and every
    /// frame from the last one before entry to the first one past exit has speed, throttle, brake
    /// and lap time observed and finite with a non-negative, nondecreasing clock. Reads frames[0],
    /// so callers must pass a non-empty list with ascending distances.
    /// </summary>
    private static bool ObservedCornerWindow(IReadOnlyList<TelemetryFrameSlim> frames, CornerInfo corner)
    {
        if (corner.EntryDistanceM < frames[0].DistanceMeters || corner.ExitDistanceM > frames[^1].DistanceMeters)
            return false;

        // Use the outgoing-frame predecessor for the lower boundary.  The
        // previous index is usually <= the entry, so retaining a near-curve
        // frame never manufactures a sample.  For the exit edge, retain the
        // incoming-frame successor; if that successor is the last sample, it
        // is the narrowest available frame that reaches the edge.  Neither
        // substitution extrapolates beyond an observed sample interval.
        var start = 0;
        while (start < frames.Count - 1 && frames[start + 1].DistanceMeters < corner.EntryDistanceM) start++;
        // Example: frames at 100, 110 and 120 m with exit 112 m leave end at the 120 m frame,
        // because the 110 m predecessor does not lie beyond the exit.
        var end = frames.Count - 1;
        while (end > 0 && frames[end - 1].DistanceMeters > corner.ExitDistanceM) end--;

        // Starting at -1 accepts a first clock of 0; any later drop or negative clock inside the
        // window fails it.
        var clock = -1;
        for (var index = start; index <= end; index++)
        {
            var frame = frames[index];
            if (!TelemetryObservations.Has(frame,
                    LapChannelMask.Speed | LapChannelMask.Throttle | LapChannelMask.Brake | LapChannelMask.LapTime,
                    true) ||
                !float.IsFinite(frame.SpeedKmh) || !float.IsFinite(frame.Brake) || !float.IsFinite(frame.Throttle) ||
                frame.CurrentLapTimeMs < 0 || frame.CurrentLapTimeMs < clock)
            {
                return false;
            }

            clock = frame.CurrentLapTimeMs;
        }

        return true;
    }

    /// <summary>
    /// Explicit samples go to ObservedMiniSectors; otherwise bins split the range 0 to the largest
    /// distance evenly and their times come from clamped interpolation of the lap clock, with no
    /// official lap time or spline length needed.
    /// </summary>
    public static MiniSectorResult ComputeMiniSectors(
        IReadOnlyList<TelemetryFrameSlim> frames,
        int binCount = DefaultMiniSectorCount,
        int sectorCount = 3,
        double? lapSplineLengthMeters = null,
        int officialLapTimeMs = 0,
        bool requireObservations = false)
    {
        // An empty result here carries no UnavailableReason, unlike the results built by
        // Unavailable.
        if (frames == null || frames.Count < 2 || binCount < 3)
            return new MiniSectorResult();
        // More than three sector groups are never produced, and zero or negative requests become
        // one group.
        sectorCount = Math.Clamp(sectorCount, 1, 3);

        if (TelemetryObservations.IsExplicit(frames, requireObservations))
            return ObservedMiniSectors(frames, binCount, sectorCount, lapSplineLengthMeters, officialLapTimeMs);

        // Meters are used if any frame has a positive meter distance, otherwise the normalized
        // distance; the first frame's value is not required to be zero.
        var useMeters = frames.Any(f => f.DistanceMeters > 0);
        var x = (Func<TelemetryFrameSlim, float>)(f => useMeters ? f.DistanceMeters : f.DistanceNorm);
        var maxX = frames.Max(x);
        if (maxX <= 0) return new MiniSectorResult();

        var bins = new List<MiniSectorBin>(binCount);
        var perSector = Math.Max(1, binCount / sectorCount);
        for (var i = 0; i < binCount; i++)
        {
            // Example: maxX 4800 and binCount 24 make bin 0 span 0–200 and bin 1 span 200–400. A
            // start below the first sample takes that sample's clock through clamping.
            var start = maxX * ((float)i / binCount);
            var end = maxX * ((float)(i + 1) / binCount);
            var timeStart = InterpolateLapTimeMs(frames, start, x);
            var timeEnd = InterpolateLapTimeMs(frames, end, x);
            // Negative spans from a decreasing clock are floored to 0; ComputeTheoreticalBest
            // skips bins with no positive time.
            var duration = Math.Max(0, timeEnd - timeStart);
            var sectorGroup = Math.Min(sectorCount, i / perSector + 1);
            bins.Add(new MiniSectorBin
            {
                Index = i + 1,
                StartNorm = start / maxX,
                EndNorm = end / maxX,
                TimeMs = duration,
                SectorGroup = sectorGroup
            });
        }

        // This path does not set UsesOfficialLapBounds or GridLengthMeters.
        return new MiniSectorResult { Bins = bins };
    }

    /// <summary>
    /// For each primary frame, gives the primary lap clock minus the reference clock at the same
    /// distance. In the main path the unit is seconds, and a positive value means the primary lap
    /// is behind at that point.
    /// </summary>
    public static float[] CalculateDeltaTime(
        IReadOnlyList<TelemetryFrameSlim> primary,
        IReadOnlyList<TelemetryFrameSlim> reference,
        bool requireObservations = false,
        bool allowReverse = false)
    {
        // Empty input on either side gives an empty array rather than an all-NaN one.
        if (primary.Count == 0 || reference.Count == 0) return Array.Empty<float>();
        // Explicit mode for either lap holds both laps to the stricter axis and clock checks.
        var explicitSamples = TelemetryObservations.IsExplicit(primary, requireObservations) ||
            TelemetryObservations.IsExplicit(reference, requireObservations);

        if (allowReverse && explicitSamples)
            return CalculateReversibleDelta(primary, reference);

        if (explicitSamples)
        {
            if (!TelemetryObservations.TryAxis(primary, out _, true) ||
                !TelemetryObservations.TryAxis(reference, out _, true) ||
                !TelemetryObservations.ValidObservedClock(primary) ||
                !TelemetryObservations.ValidObservedClock(reference))
            {
                return Array.Empty<float>();
            }
        }

        // In the non-explicit path meters are used only if both laps have some positive meter
        // distance; otherwise both use normalized distance.
        var useMeters = explicitSamples ||
                        (primary.Any(f => f.DistanceMeters > 0) &&
                         reference.Any(f => f.DistanceMeters > 0));
        var referenceX = reference.Select(f => useMeters ? f.DistanceMeters : f.DistanceNorm).ToArray();
        // Reference frames lacking lap time or with a negative clock become NaN, and Interpolate
        // lets that NaN flow into any primary delta that falls next to them.
        var referenceT = reference.Select(f =>
            TelemetryObservations.Has(f, LapChannelMask.LapTime, explicitSamples) && f.CurrentLapTimeMs >= 0
                ? f.CurrentLapTimeMs / 1000f
                : float.NaN).ToArray();
        var result = new float[primary.Count];

        for (var i = 0; i < primary.Count; i++)
        {
            var x = useMeters ? primary[i].DistanceMeters : primary[i].DistanceNorm;
            // In explicit mode a primary frame outside the reference distance span gets NaN
            // instead of the clamped first or last reference time.
            if (explicitSamples &&
                (!TelemetryObservations.Has(primary[i], LapChannelMask.LapTime, true) ||
                 primary[i].CurrentLapTimeMs < 0 ||
                 x < referenceX[0] || x > referenceX[^1]))
            {
                result[i] = float.NaN;
                continue;
            }

            var refTime = Interpolate(referenceX, referenceT, x);
            // Example: primary clock 45300 ms at 1500 m against a reference interpolated to 44.8 s
            // there gives 0.5.
            result[i] = primary[i].CurrentLapTimeMs / 1000f - refTime;
        }

        return result;
    }

    /// <summary>
    /// Both clocks come from SplineCrossingIndex.TryClock at the primary frame's distance, not from
    /// the primary frame's own clock, and the result is in whatever unit TryClock returns. A frame
    /// gets NaN when either lookup fails.
    /// </summary>
    private static float[] CalculateReversibleDelta(
        IReadOnlyList<TelemetryFrameSlim> primary,
        IReadOnlyList<TelemetryFrameSlim> reference)
    {
        if (!SplineCrossingIndex.TryCreate(primary, out var primaryIndex) ||
            !SplineCrossingIndex.TryCreate(reference, out var referenceIndex) ||
            !TelemetryObservations.ValidObservedClock(primary) ||
            !TelemetryObservations.ValidObservedClock(reference))
        {
            return Array.Empty<float>();
        }

        var result = new float[primary.Count];
        for (var i = 0; i < primary.Count; i++)
        {
            double distance = primary[i].DistanceMeters;
            // NaN is the default, so only frames where both lookups succeed get a number.
            result[i] = float.NaN;
            if (primaryIndex.TryClock(distance, out var primaryClock) &&
                referenceIndex.TryClock(distance, out var referenceClock))
            {
                result[i] = (float)(primaryClock - referenceClock);
            }
        }

        return result;
    }

    /// <summary>
    /// Only series with a meters axis are accepted; anything else throws before any work is done.
    /// </summary>
    public static float[] ResampleToDistanceGrid(LapChannelSeries series, float[] targetDistanceMeters)
    {
        if (series.AxisUnit != DistanceAxisUnit.Meters)
            throw new ArgumentException("A grid in meters requires a series with a meters axis.", nameof(series));

        var result = new float[targetDistanceMeters.Length];
        for (var i = 0; i < targetDistanceMeters.Length; i++)
        {
            // Only observed coverage turns points outside the samples into NaN. Other coverage
            // clamps to the end values, and an empty distance array yields 0 from Interpolate.
            var observed = series.Coverage is ChannelCoverage.ObservedInEverySample or ChannelCoverage.ObservedInSomeSamples;
            var outsideSamples = observed && (series.DistanceMeters.Length == 0 ||
                                              targetDistanceMeters[i] < series.DistanceMeters[0] ||
                                              targetDistanceMeters[i] > series.DistanceMeters[^1]);
            result[i] = outsideSamples
                ? float.NaN
                : Interpolate(series.DistanceMeters, series.Values, targetDistanceMeters[i]);
        }

        return result;
    }

    public static IReadOnlyList<CornerInfo> DetectCorners(
        IReadOnlyList<TelemetryFrameSlim> frames,
        float minPeakLatG = 0.8f,
        float minSeparationNorm = 0.03f,
        bool requireObservations = false)
    {
        // Fewer than 10 frames give no corners, leaving room for the five-sample peak test and the
        // windows around it.
        if (frames.Count < 10) return Array.Empty<CornerInfo>();
        if (!TelemetryObservations.TryAxis(frames, out var useMeters, requireObservations))
            return Array.Empty<CornerInfo>();

        var explicitSamples = TelemetryObservations.IsExplicit(frames, requireObservations);
        var x = (Func<TelemetryFrameSlim, float>)(f => useMeters ? f.DistanceMeters : f.DistanceNorm);
        var maxX = frames.Max(x);
        if (maxX <= 0) return Array.Empty<CornerInfo>();

        var candidates = new List<(int Index, float PeakLat)>();
        // The loop stays two frames from each end so every candidate has two neighbours on each
        // side.
        for (var i = 2; i < frames.Count - 2; i++)
        {
            // In explicit mode all five samples of the window need an observed, finite lateral
            // acceleration, or this index cannot be a candidate.
            if (explicitSamples &&
                Enumerable.Range(i - 2, 5).Any(n => !TelemetryObservations.Has(
                    frames[n], LapChannelMask.AccLateral, true) ||
                    !float.IsFinite(frames[n].AccGLateral)))
            {
                continue;
            }

            var current = Math.Abs(frames[i].AccGLateral);
            if (current < minPeakLatG) continue;
            // Keeps a local maximum of absolute lateral g over the five-sample window. Ties count,
            // so a flat plateau can give several adjacent candidates for the separation filter to
            // thin out.
            if (current >= Math.Abs(frames[i - 1].AccGLateral) &&
                current >= Math.Abs(frames[i + 1].AccGLateral) &&
                current >= Math.Abs(frames[i - 2].AccGLateral) &&
                current >= Math.Abs(frames[i + 2].AccGLateral))
                candidates.Add((i, current));
        }

        // Greedy selection by strength: the strongest peaks are kept first, and a weaker one
        // within minSeparationNorm of the lap of any kept peak is dropped. Example: maxX 5000 m
        // and 0.03 drop peaks within 150 m.
        candidates.Sort((a, b) => b.PeakLat.CompareTo(a.PeakLat));
        var selected = new List<int>();
        foreach (var candidate in candidates)
        {
            var idx = candidate.Index;
            var px = x(frames[idx]) / maxX;
            if (selected.Any(s => Math.Abs(x(frames[s]) / maxX - px) < minSeparationNorm))
                continue;
            selected.Add(idx);
        }

        // Sorting by frame index makes the T labels follow frame order rather than peak strength.
        selected.Sort();
        var corners = new List<CornerInfo>();
        for (var i = 0; i < selected.Count; i++)
        {
            var apex = selected[i];
            var apexX = x(frames[apex]);
            // The search reaches 2.5 percent of the lap on each side, for example 125 m on a 5000
            // m lap.
            var window = maxX * 0.025f;
            int entry = apex;
            int exit = apex;
            bool windowObserved = true;
            // Walks back from the apex, moving entry onto each visited frame. It stops at the
            // first frame that is off the brake (below 0.05) and faster than the apex, which
            // becomes the entry, or at the window edge.
            for (var j = apex; j >= 0 && x(frames[j]) >= apexX - window; j--)
            {
                entry = j;
                if (explicitSamples &&
                    (!TelemetryObservations.Has(frames[j], LapChannelMask.Speed | LapChannelMask.Brake, true) ||
                     !float.IsFinite(frames[j].Brake) || !float.IsFinite(frames[j].SpeedKmh)))
                {
                    windowObserved = false;
                    break;
                }
                if (frames[j].Brake < 0.05f && frames[j].SpeedKmh > frames[apex].SpeedKmh) break;
            }

            // Walks forward, moving exit onto each frame until throttle passes 0.7 or the window
            // ends.
            for (var j = apex; j < frames.Count && x(frames[j]) <= apexX + window; j++)
            {
                exit = j;
                if (explicitSamples &&
                    (!TelemetryObservations.Has(frames[j], LapChannelMask.Throttle, true) ||
                     !float.IsFinite(frames[j].Throttle)))
                {
                    windowObserved = false;
                    break;
                }
                if (frames[j].Throttle > 0.7f) break;
            }

            // A skipped corner keeps its slot in the numbering, because Index and Label come from
            // the position in the selected list.
            if (!windowObserved)
                continue;
            if (explicitSamples &&
                (!TelemetryObservations.Has(frames[apex], LapChannelMask.Speed, true) ||
                 !float.IsFinite(frames[apex].SpeedKmh)))
                continue;

            corners.Add(new CornerInfo
            {
                Index = i + 1,
                Label = $"T{i + 1}",
                EntryDistanceM = x(frames[entry]),
                ApexDistanceM = apexX,
                ExitDistanceM = x(frames[exit]),
                ApexSpeedKmh = frames[apex].SpeedKmh,
                PeakLatG = Math.Abs(frames[apex].AccGLateral)
            });
        }

        return corners;
    }

    /// <summary>
    /// Sums the fastest positive time for each bin position across laps and also returns the gap
    /// from the actual best lap. Results from ComputeMiniSectors are expected to line up bin for
    /// bin.
    /// </summary>
    public static (int TheoreticalBestMs, int[] BestBinsMs, int DeltaToActualMs) ComputeTheoreticalBest(
        IReadOnlyList<MiniSectorResult> lapMiniSectors,
        int actualBestLapMs)
    {
        if (lapMiniSectors.Count == 0 || lapMiniSectors.All(m => !m.HasData))
            return (0, Array.Empty<int>(), 0);

        var usable = lapMiniSectors.Where(lap => lap.HasData).ToList();
        // If any usable lap was binned on official lap bounds, all usable laps must be, with the
        // same grid length and bin count; otherwise the result is zero. Laps binned without
        // official bounds may differ in bin count.
        if (usable.Any(lap => lap.UsesOfficialLapBounds) &&
            usable.Any(lap => !lap.UsesOfficialLapBounds ||
                lap.GridLengthMeters != usable[0].GridLengthMeters ||
                lap.Bins.Count != usable[0].Bins.Count))
        {
            return (0, Array.Empty<int>(), 0);
        }

        // The bin count is the largest over every lap passed in, so a bin position that only some
        // laps have still needs one positive time.
        var binCount = lapMiniSectors.Max(m => m.Bins.Count);
        var best = new int[binCount];
        for (var i = 0; i < binCount; i++) best[i] = int.MaxValue;

        foreach (var lap in lapMiniSectors.Where(m => m.HasData))
        {
            for (var i = 0; i < lap.Bins.Count && i < binCount; i++)
            {
                var t = lap.Bins[i].TimeMs;
                if (t <= 0) continue;
                if (t < best[i]) best[i] = t;
            }
        }

        for (var i = 0; i < binCount; i++)
        {
            // Any bin position with no positive time in any lap voids the whole result instead of
            // producing a partial sum.
            if (best[i] == int.MaxValue) return (0, Array.Empty<int>(), 0);
        }

        var theoretical = best.Sum();
        // Example: actual best 92450 ms and bins summing to 91980 ms give 470. A theoretical total
        // above the actual lap is floored to 0.
        var delta = actualBestLapMs > 0 && theoretical > 0
            ? Math.Max(0, actualBestLapMs - theoretical)
            : 0;
        return (theoretical, best, delta);
    }

    /// <summary>
    /// Understands abs(Channel) and a single Channel op Channel with *, /, + or -. It returns null
    /// when the text does not parse, a channel is missing from the lap, or no value comes out
    /// finite.
    /// </summary>
    public static LapChannelSeries? EvaluateMathChannel(AnalysisLap lap, MathChannelExpr expr)
    {
        var source = expr.Expression.Trim();
        if (source.StartsWith("abs(", StringComparison.OrdinalIgnoreCase) && source.EndsWith(')'))
        {
            // The name between "abs(" and the final ")" must parse as a ChannelId, ignoring case.
            var name = source[4..^1].Trim();
            if (!Enum.TryParse<ChannelId>(name, ignoreCase: true, out var absChannel)) return null;
            if (!lap.Channels.TryGetValue(absChannel, out var absSeries)) return null;
            var values = absSeries.Values.Select(Math.Abs).ToArray();
            return new LapChannelSeries
            {
                Channel = absChannel,
                DistanceMeters = absSeries.DistanceMeters,
                Values = values,
                AxisUnit = absSeries.AxisUnit,
                Coverage = absSeries.Coverage
            };
        }

        // Operators are tried in the order *, /, + and -, splitting at each one's first
        // occurrence. The first split whose two sides both parse and exist in the lap wins.
        // Example: "Speed/Throttle" has no "*" and is split at "/".
        var operators = new[] { "*", "/", "+", "-" };
        foreach (var op in operators)
        {
            var idx = source.IndexOf(op, StringComparison.Ordinal);
            // An index of 0 means the operator leads the text, leaving no left operand, so that
            // operator is skipped.
            if (idx <= 0) continue;

            var leftStr = source[..idx].Trim();
            var rightStr = source[(idx + op.Length)..].Trim();
            if (!Enum.TryParse<ChannelId>(leftStr, ignoreCase: true, out var left)) continue;
            if (!Enum.TryParse<ChannelId>(rightStr, ignoreCase: true, out var right)) continue;
            if (!lap.Channels.TryGetValue(left, out var leftSeries) || !lap.Channels.TryGetValue(right, out var rightSeries))
                continue;

            // The result is as long as the shorter series and uses the left series' distances,
            // assuming the two series share sample positions.
            var length = Math.Min(leftSeries.Values.Length, rightSeries.Values.Length);
            var values = new float[length];
            for (var i = 0; i < length; i++)
            {
                values[i] = op switch
                {
                    "*" => leftSeries.Values[i] * rightSeries.Values[i],
                    "/" => Math.Abs(rightSeries.Values[i]) < 0.000001f ? float.NaN : leftSeries.Values[i] / rightSeries.Values[i],
                    "+" => leftSeries.Values[i] + rightSeries.Values[i],
                    "-" => leftSeries.Values[i] - rightSeries.Values[i],
                    _ => 0f
                };
            }

            // A result with no finite value at all is treated as not computable.
            if (!values.Any(float.IsFinite)) return null;
            return new LapChannelSeries
            {
                Channel = left,
                DistanceMeters = leftSeries.DistanceMeters.Take(length).ToArray(),
                Values = values,
                AxisUnit = leftSeries.AxisUnit,
                Coverage = leftSeries.Coverage is
                    (ChannelCoverage.ObservedInEverySample or ChannelCoverage.ObservedInSomeSamples) &&
                    rightSeries.Coverage is
                    (ChannelCoverage.ObservedInEverySample or ChannelCoverage.ObservedInSomeSamples)
                        ? values.All(float.IsFinite) ? ChannelCoverage.ObservedInEverySample :
                            ChannelCoverage.ObservedInSomeSamples
                        : ChannelCoverage.Unknown
            };
        }

        return null;
    }

    /// <summary>
    /// Compares driver and reference lap at each corner and keeps at most one finding per corner,
    /// ordered by estimated time cost.
    /// </summary>
    public static IReadOnlyList<CornerDebriefItem> BuildCornerDebrief(
        IReadOnlyList<TelemetryFrameSlim> driver,
        IReadOnlyList<TelemetryFrameSlim> reference,
        IReadOnlyList<CornerInfo> corners,
        bool requireObservations = false)
    {
        if (driver.Count == 0 || reference.Count == 0 || corners.Count == 0) return Array.Empty<CornerDebriefItem>();
        var explicitSamples = TelemetryObservations.IsExplicit(driver, requireObservations) ||
            TelemetryObservations.IsExplicit(reference, requireObservations);
        if (explicitSamples &&
            (!TelemetryObservations.TryAxis(driver, out _, true) ||
             !TelemetryObservations.TryAxis(reference, out _, true)))
        {
            return Array.Empty<CornerDebriefItem>();
        }

        // Outside explicit mode the axis choice looks only at the driver lap, and the same
        // accessor is applied to the reference frames.
        var useMeters = explicitSamples || driver.Any(f => f.DistanceMeters > 0);
        var x = (Func<TelemetryFrameSlim, float>)(f => useMeters ? f.DistanceMeters : f.DistanceNorm);
        var findings = new List<CornerDebriefItem>();

        foreach (var corner in corners)
        {
            // In explicit mode a corner is skipped unless both laps fully cover its window with
            // observed, ordered samples.
            if (explicitSamples &&
                (!ObservedCornerWindow(driver, corner) || !ObservedCornerWindow(reference, corner)))
            {
                continue;
            }

            // Apex values come from clamped interpolation, so a corner beyond a lap's last sample
            // reads that sample's value.
            var userApexSpeed = SampleAtDistance(driver, corner.ApexDistanceM, x, f => f.SpeedKmh);
            var refApexSpeed = SampleAtDistance(reference, corner.ApexDistanceM, x, f => f.SpeedKmh);
            // FindBrakePoint returns 0 when no hard braking is found, and the brake test below
            // treats 0 as missing.
            var userBrake = FindBrakePoint(driver, corner.EntryDistanceM, corner.ApexDistanceM, x);
            var refBrake = FindBrakePoint(reference, corner.EntryDistanceM, corner.ApexDistanceM, x);
            var userExitThrottle = SampleAtDistance(driver, corner.ExitDistanceM, x, f => f.Throttle);
            var refExitThrottle = SampleAtDistance(reference, corner.ExitDistanceM, x, f => f.Throttle);
            // Time spent in the corner is the interpolated clock at exit minus the clock at entry,
            // in milliseconds.
            var userTime = InterpolateLapTimeMs(driver, corner.ExitDistanceM, x) -
                           InterpolateLapTimeMs(driver, corner.EntryDistanceM, x);
            var refTime = InterpolateLapTimeMs(reference, corner.ExitDistanceM, x) -
                          InterpolateLapTimeMs(reference, corner.EntryDistanceM, x);
            var delta = userTime - refTime;

            // Checks run in priority order: apex speed more than 3 km/h lower, braking more than 5
            // axis units earlier, exit throttle more than 0.15 lower, then corner time over 50 ms
            // slower. Example: reference braking at 1200 and driver at 1190 gives a brake finding
            // of about 10.
            if (refApexSpeed - userApexSpeed > 3)
            {
                findings.Add(new CornerDebriefItem
                {
                    CornerIndex = corner.Index,
                    CornerLabel = corner.Label,
                    Category = "speed",
                    TimeCostMs = Math.Max(0, delta),
                    Message = $"{corner.Label}: apex −{refApexSpeed - userApexSpeed:0.0} km/h vs la comparación"
                });
            }
            else if (userBrake > 0 && refBrake > 0 && userBrake + 5 < refBrake)
            {
                findings.Add(new CornerDebriefItem
                {
                    CornerIndex = corner.Index,
                    CornerLabel = corner.Label,
                    Category = "brake",
                    TimeCostMs = Math.Max(0, delta),
                    Message = $"{corner.Label}: frenás ~{refBrake - userBrake:0} m antes que la comparación"
                });
            }
            else if (refExitThrottle - userExitThrottle > 0.15f)
            {
                findings.Add(new CornerDebriefItem
                {
                    CornerIndex = corner.Index,
                    CornerLabel = corner.Label,
                    Category = "throttle",
                    TimeCostMs = Math.Max(0, delta),
                    Message = $"{corner.Label}: acelerás tarde a la salida (−{refExitThrottle - userExitThrottle:0%} vs comparación)"
                });
            }
            else if (delta > 50)
            {
                // Only this category can carry the raw delta, which is already above 50 ms; the
                // others floor the cost at 0.
                findings.Add(new CornerDebriefItem
                {
                    CornerIndex = corner.Index,
                    CornerLabel = corner.Label,
                    Category = "general",
                    TimeCostMs = delta,
                    Message = $"{corner.Label}: +{delta / 1000f:0.000}s vs la comparación en la curva"
                });
            }
        }

        // Findings with the largest time cost come first; a finding with a 0 cost can still be
        // listed.
        return findings.OrderByDescending(i => i.TimeCostMs).ToList();
    }

    /// <summary>
    /// Non-finite values are dropped first; the spread is the population standard deviation,
    /// dividing by the count, not the count minus one.
    /// </summary>
    public static (float Min, float Max, float Avg, float StdDev) ChannelStats(float[] values)
    {
        values = values.Where(float.IsFinite).ToArray();
        if (values.Length == 0) return (float.NaN, float.NaN, float.NaN, float.NaN);
        var min = values.Min();
        var max = values.Max();
        var avg = values.Average();
        var variance = values.Select(v => (v - avg) * (v - avg)).Average();
        return (min, max, avg, (float)Math.Sqrt(variance));
    }

    /// <summary>
    /// Returns the axis position of the first frame, in list order, inside the range with brake
    /// above 0.2.
    /// </summary>
    private static float FindBrakePoint(IReadOnlyList<TelemetryFrameSlim> frames, float fromX, float toX, Func<TelemetryFrameSlim, float> getX)
    {
        for (var i = 0; i < frames.Count; i++)
        {
            var px = getX(frames[i]);
            if (px < fromX || px > toX) continue;
            if (frames[i].Brake > 0.2f) return px;
        }

        return 0;
    }

    /// <summary>
    /// Rebuilds both arrays on every call, so each lookup costs time in proportion to the number of
    /// frames.
    /// </summary>
    private static float SampleAtDistance(IReadOnlyList<TelemetryFrameSlim> frames, float x, Func<TelemetryFrameSlim, float> getX, Func<TelemetryFrameSlim, float> selector)
    {
        var xs = frames.Select(getX).ToArray();
        var values = frames.Select(selector).ToArray();
        return Interpolate(xs, values, x);
    }

    /// <summary>
    /// Math.Round with no mode rounds halves to even, so 1234.5 ms becomes 1234.
    /// </summary>
    private static int InterpolateLapTimeMs(IReadOnlyList<TelemetryFrameSlim> frames, float targetX, Func<TelemetryFrameSlim, float> getX)
    {
        var xs = frames.Select(getX).ToArray();
        var ts = frames.Select(f => (float)f.CurrentLapTimeMs).ToArray();
        return (int)Math.Round(Interpolate(xs, ts, targetX));
    }

    /// <summary>
    /// Linear interpolation over ascending xs, with ys at least as long, clamping to the first or
    /// last y outside the range. Example: xs {0, 10, 20} and ys {0, 100, 300} at x 15 end with left
    /// 1 and right 2, t 0.5, giving 200.
    /// </summary>
    private static float Interpolate(float[] xs, float[] ys, float x)
    {
        if (xs.Length == 0) return 0;
        if (x <= xs[0]) return ys[0];
        if (x >= xs[^1]) return ys[^1];
        int left = 0, right = xs.Length - 1;
        while (right - left > 1)
        {
            var mid = (left + right) / 2;
            if (xs[mid] <= x) left = mid;
            else right = mid;
        }

        var span = xs[right] - xs[left];
        if (x == xs[left]) return ys[left];
        if (x == xs[right]) return ys[right];
        // Repeated x values would divide by zero, so the left value is returned.
        if (Math.Abs(span) < 0.000001f) return ys[left];
        var t = (x - xs[left]) / span;
        return ys[left] + t * (ys[right] - ys[left]);
    }
    /// <summary>
    /// Builds a bin-less result tagged as using official lap bounds, carrying the reason and spline
    /// length.
    /// </summary>
    private static MiniSectorResult Unavailable(string reason, double? length) => new()
    {
        UsesOfficialLapBounds = true,
        GridLengthMeters = length,
        UnavailableReason = reason
    };
}
