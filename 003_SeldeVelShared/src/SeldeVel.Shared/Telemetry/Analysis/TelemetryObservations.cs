/*
 * Decides whether telemetry frames carry given channels and whether their lap clock and distance
 * axis are consistent. Frames are explicit when any frame has a PublishedChannels mask or the
 * caller sets requireObservations. In explicit mode a channel counts only where its LapChannelMask
 * bits are set; otherwise every channel is assumed present. Bit maps each ChannelId to the mask
 * that Has and Complete test.
 */
namespace SeldeVel.Shared.Telemetry.Analysis;

public static class TelemetryObservations
{
    public static bool IsExplicit(IReadOnlyList<TelemetryFrameSlim> frames,
        bool requireObservations = false)
        => requireObservations || frames.Any(frame => frame.PublishedChannels.HasValue);

    /// <summary>
    /// In explicit mode every requested bit must be set, so the None mask, or a frame without a
    /// mask, never counts as present.
    /// </summary>
    public static bool Has(TelemetryFrameSlim frame, LapChannelMask bits, bool explicitSamples)
    {
        if (!explicitSamples) return true;
        return bits != LapChannelMask.None
            && frame.PublishedChannels is { } channels
            && ((LapChannelMask)channels & bits) == bits;
    }

    /// <summary>
    /// An empty list is never complete, and implicit frames are complete for any mask.
    /// </summary>
    public static bool Complete(IReadOnlyList<TelemetryFrameSlim> frames, LapChannelMask bits,
        bool requireObservations = false)
        => frames.Count > 0
            && (!IsExplicit(frames, requireObservations)
                || frames.All(frame => Has(frame, bits, explicitSamples: true)));

    /// <summary>
    /// Frames that don't publish lap time, including frames with no mask, are skipped. The rest
    /// must show a non-negative, non-decreasing time, so 0, 50, 40 fails. If no frame publishes lap
    /// time, previous stays -1 and the result is false.
    /// </summary>
    public static bool ValidObservedClock(IReadOnlyList<TelemetryFrameSlim> frames)
    {
        int previous = -1;
        foreach (TelemetryFrameSlim frame in frames)
        {
            if (!Has(frame, LapChannelMask.LapTime, explicitSamples: true)) continue;
            if (frame.CurrentLapTimeMs < 0 || frame.CurrentLapTimeMs < previous) return false;
            previous = frame.CurrentLapTimeMs;
        }
        return previous >= 0;
    }

    /// <summary>
    /// Implicit frames always succeed, using meters if any distance is positive. Explicit frames
    /// must each publish a finite, non-decreasing distance, so 10, 10, 12 passes and 10, 9 fails.
    /// </summary>
    public static bool TryAxis(IReadOnlyList<TelemetryFrameSlim> frames, out bool meters,
        bool requireObservations = false)
    {
        meters = false;
        if (frames.Count == 0) return false;
        if (!IsExplicit(frames, requireObservations))
        {
            meters = frames.Any(frame => frame.DistanceMeters > 0);
            return true;
        }

        meters = true;
        float previous = float.NegativeInfinity;
        foreach (TelemetryFrameSlim frame in frames)
        {
            if (!Has(frame, LapChannelMask.LapSplineDistance, explicitSamples: true)
                || !float.IsFinite(frame.DistanceMeters) || frame.DistanceMeters < previous)
                return false;
            previous = frame.DistanceMeters;
        }
        return true;
    }

    /// <summary>
    /// Per-corner and per-axis channels share a single bit. Unmapped channels return None, which
    /// Has never counts as present in explicit mode.
    /// </summary>
    public static LapChannelMask Bit(ChannelId id) => id switch
    {
        ChannelId.DistanceMeters => LapChannelMask.LapSplineDistance,
        ChannelId.DistanceNorm => LapChannelMask.NormalizedPosition,
        ChannelId.CurrentLapTimeMs => LapChannelMask.LapTime,
        ChannelId.SpeedKmh => LapChannelMask.Speed,
        ChannelId.Rpm => LapChannelMask.Rpm,
        ChannelId.Gear => LapChannelMask.Gear,
        ChannelId.Throttle => LapChannelMask.Throttle,
        ChannelId.Brake => LapChannelMask.Brake,
        ChannelId.Clutch => LapChannelMask.Clutch,
        ChannelId.SteeringAngle => LapChannelMask.Steering,
        ChannelId.AccGLateral => LapChannelMask.AccLateral,
        ChannelId.AccGFrontal => LapChannelMask.AccLongitudinal,
        ChannelId.AccGVertical => LapChannelMask.AccVertical,
        ChannelId.WorldX or ChannelId.WorldZ => LapChannelMask.WorldPositionXZ,
        ChannelId.TyreTempFL or ChannelId.TyreTempFR or ChannelId.TyreTempRL
            or ChannelId.TyreTempRR => LapChannelMask.TyreCore,
        ChannelId.TyrePressureFL or ChannelId.TyrePressureFR or ChannelId.TyrePressureRL
            or ChannelId.TyrePressureRR => LapChannelMask.TyrePressure,
        ChannelId.BrakeTempFL or ChannelId.BrakeTempFR or ChannelId.BrakeTempRL
            or ChannelId.BrakeTempRR => LapChannelMask.BrakeTemp,
        ChannelId.SuspensionFL or ChannelId.SuspensionFR or ChannelId.SuspensionRL
            or ChannelId.SuspensionRR => LapChannelMask.Suspension,
        _ => LapChannelMask.None
    };
}
