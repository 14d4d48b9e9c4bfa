/*
 * Turns a lap's telemetry frames into an AnalysisLap whose dictionary holds one distance-aligned
 * float series per channel. FromFrames checks TelemetryObservations for a usable distance axis and
 * builds that axis once through ExtractDistanceAxis. It then registers scalar and per-wheel
 * channels through two local helpers that share the frames, the axis array and the explicit-sample
 * flag. Missing samples become NaN rather than zero, and a channel with nothing observed is left
 * out of the dictionary instead of being added empty.
 */
namespace SeldeVel.Shared.Telemetry.Analysis;

public static class ChannelMapper
{
    /// <summary>
    /// channelMask gates the wheel groups when samples are not explicit; requireObservations is
    /// passed on to the axis and explicit-sample checks so that they agree.
    /// </summary>
    public static AnalysisLap FromFrames(Guid sessionId, int lapNumber, int sequenceIndex,
        int lapTimeMs, bool isValid, string label, IReadOnlyList<TelemetryFrameSlim> frames,
        long? channelMask = null, bool requireObservations = false)
    {
        var channels = new Dictionary<ChannelId, LapChannelSeries>();

        // With no frames there is no axis, so the lap comes back with its metadata and an empty
        // channel dictionary.
        if (frames.Count == 0)
        {
            return new AnalysisLap
            {
                SessionId = sessionId,
                LapNumber = lapNumber,
                SequenceIndex = sequenceIndex,
                LapTimeMs = lapTimeMs,
                IsValid = isValid,
                Label = label,
                Channels = channels,
                SourceFrames = frames.ToList()
            };
        }

        // Without a usable distance axis no series can be aligned, so no channels are added.
        if (!TelemetryObservations.TryAxis(frames, out var hasMeters, requireObservations))
        {
            return new AnalysisLap
            {
                SessionId = sessionId,
                LapNumber = lapNumber,
                SequenceIndex = sequenceIndex,
                LapTimeMs = lapTimeMs,
                IsValid = isValid,
                Label = label,
                Channels = channels,
                SourceFrames = frames.ToList()
            };
        }

        // Every series added below references this same array, so writing to one channel's
        // DistanceMeters changes all of them.
        var dist = ExtractDistanceAxis(frames, requireObservations);
        var axisUnit = hasMeters ? DistanceAxisUnit.Meters : DistanceAxisUnit.PercentOfLap;
        // With explicit samples, per-sample presence decides coverage, and channels that were
        // never observed are dropped.
        var explicitSamples = TelemetryObservations.IsExplicit(frames, requireObservations);

        // No mask means every group counts as available; otherwise the group's bit must be set.
        // For example, a mask without TyrePressure suppresses all four pressure channels when
        // samples are not explicit.
        bool ChannelAvailable(LapChannelMask bit) =>
            !channelMask.HasValue || (channelMask.Value & (long)bit) != 0;

        // A sample that is not marked present becomes NaN, so a gap stays distinct from a measured
        // zero.
        void AddScalar(ChannelId id, Func<TelemetryFrameSlim, float> selector,
            ChannelCoverage coverage = ChannelCoverage.Unknown)
        {
            var values = new float[frames.Count];
            for (var i = 0; i < frames.Count; i++)
                values[i] = TelemetryObservations.Has(frames[i], TelemetryObservations.Bit(id), explicitSamples)
                    ? selector(frames[i])
                    : float.NaN;
            if (explicitSamples)
            {
                var observed = values.Count(float.IsFinite);
                if (observed == 0)
                    return;
                // With 100 frames, 60 finite values gives ObservedInSomeSamples and 100 gives
                // ObservedInEverySample; the loop that follows folds any infinity into NaN as the
                // single missing marker.
                coverage = observed == values.Length ? ChannelCoverage.ObservedInEverySample : ChannelCoverage.ObservedInSomeSamples;
                // A nullable telemetry column decodes absent observations as zero. A masked
                // observation is the sole sample-presence authority and must never become a
                // phantom physical measurement.
                for (var i = 0; i < values.Length; i++)
                    if (!float.IsFinite(values[i]))
                        values[i] = float.NaN;
            }
            channels[id] = new LapChannelSeries
            {
                Channel = id,
                DistanceMeters = dist,
                Values = values,
                AxisUnit = axisUnit,
                Coverage = coverage
            };
        }

        // Reads one element of a per-wheel array; indices 0 to 3 map to FL, FR, RL and RR in the
        // calls below.
        void AddWheel(ChannelId id, LapChannelMask bit, Func<TelemetryFrameSlim, float[]?> selector, int wheel)
        {
            // Without explicit samples, the group needs its mask bit and an array long enough for
            // this wheel in every frame, so one null or short array drops the channel. Explicit
            // samples skip this check and rely on AddScalar's observation count.
            if (!explicitSamples && (!ChannelAvailable(bit) || !frames.All(frame =>
            {
                var values = selector(frame);
                return values is not null && values.Length > wheel;
            })))
                return;
            // A null or short array reads as NaN. PublishedInLap survives only in non-explicit
            // mode, because explicit samples recompute coverage.
            AddScalar(
                id,
                frame =>
                {
                    var values = selector(frame);
                    return values is null || values.Length <= wheel ? float.NaN : values[wheel];
                },
                channelMask.HasValue ? ChannelCoverage.PublishedInLap : ChannelCoverage.Unknown);
        }

        // Related channels are a capability contract, not independently best-effort fields: either
        // the producer declares the group and every sample provides all wheels, or the group is
        // omitted. A sparse tyre/brake/suspension group must not become an invented wheel zero.
        AddScalar(ChannelId.DistanceNorm, f => f.DistanceNorm);
        if (axisUnit == DistanceAxisUnit.Meters) AddScalar(ChannelId.DistanceMeters, f => f.DistanceMeters);
        AddScalar(ChannelId.SpeedKmh, f => f.SpeedKmh);
        AddScalar(ChannelId.Throttle, f => f.Throttle);
        AddScalar(ChannelId.Brake, f => f.Brake);
        AddScalar(ChannelId.Clutch, f => f.Clutch);
        AddScalar(ChannelId.SteeringAngle, f => f.SteeringAngle);
        AddScalar(ChannelId.Rpm, f => f.Rpm);
        AddScalar(ChannelId.Gear, f => f.Gear);
        AddScalar(ChannelId.AccGLateral, f => f.AccGLateral);
        AddScalar(ChannelId.AccGFrontal, f => f.AccGFrontal);
        AddScalar(ChannelId.AccGVertical, f => f.AccGVertical);
        AddScalar(ChannelId.WorldX, f => f.WorldX);
        AddScalar(ChannelId.WorldZ, f => f.WorldZ);
        AddScalar(ChannelId.CurrentLapTimeMs, f => f.CurrentLapTimeMs);

        AddWheel(ChannelId.TyreTempFL, LapChannelMask.TyreCore, f => f.TyreTemps, 0);
        AddWheel(ChannelId.TyreTempFR, LapChannelMask.TyreCore, f => f.TyreTemps, 1);
        AddWheel(ChannelId.TyreTempRL, LapChannelMask.TyreCore, f => f.TyreTemps, 2);
        AddWheel(ChannelId.TyreTempRR, LapChannelMask.TyreCore, f => f.TyreTemps, 3);

        AddWheel(ChannelId.TyrePressureFL, LapChannelMask.TyrePressure, f => f.TyrePressures, 0);
        AddWheel(ChannelId.TyrePressureFR, LapChannelMask.TyrePressure, f => f.TyrePressures, 1);
        AddWheel(ChannelId.TyrePressureRL, LapChannelMask.TyrePressure, f => f.TyrePressures, 2);
        AddWheel(ChannelId.TyrePressureRR, LapChannelMask.TyrePressure, f => f.TyrePressures, 3);

        AddWheel(ChannelId.BrakeTempFL, LapChannelMask.BrakeTemp, f => f.BrakeTemp, 0);
        AddWheel(ChannelId.BrakeTempFR, LapChannelMask.BrakeTemp, f => f.BrakeTemp, 1);
        AddWheel(ChannelId.BrakeTempRL, LapChannelMask.BrakeTemp, f => f.BrakeTemp, 2);
        AddWheel(ChannelId.BrakeTempRR, LapChannelMask.BrakeTemp, f => f.BrakeTemp, 3);

        AddWheel(ChannelId.SuspensionFL, LapChannelMask.Suspension, f => f.SuspensionTravel, 0);
        AddWheel(ChannelId.SuspensionFR, LapChannelMask.Suspension, f => f.SuspensionTravel, 1);
        AddWheel(ChannelId.SuspensionRL, LapChannelMask.Suspension, f => f.SuspensionTravel, 2);
        AddWheel(ChannelId.SuspensionRR, LapChannelMask.Suspension, f => f.SuspensionTravel, 3);

        return new AnalysisLap
        {
            SessionId = sessionId,
            LapNumber = lapNumber,
            SequenceIndex = sequenceIndex,
            LapTimeMs = lapTimeMs,
            IsValid = isValid,
            Label = label,
            Channels = channels,
            SourceFrames = frames.ToList()
        };
    }

    /// <summary>
    /// Returns an empty array when the axis is rejected; otherwise it returns one value per frame
    /// in the unit that TryAxis reports.
    /// </summary>
    public static float[] ExtractDistanceAxis(
        IReadOnlyList<TelemetryFrameSlim> frames,
        bool requireObservations = false)
    {
        if (!TelemetryObservations.TryAxis(frames, out var hasMeters, requireObservations))
            return [];
        var dist = new float[frames.Count];
        for (var i = 0; i < frames.Count; i++)
        {
            // The percent axis scales the normalised position, so DistanceNorm 0.25 becomes 25.
            dist[i] = hasMeters ? frames[i].DistanceMeters : frames[i].DistanceNorm * 100f;
        }
        return dist;
    }
}
