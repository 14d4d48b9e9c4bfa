namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Removes the run-up a just-armed lap has collected before the car crosses the line, and rebuilds
/// the distance of what remains so it is measured from the line.
///
/// Works the same for every simulator.
/// </summary>
public static class LapRunUpRepair
{
    // A run-up is pit exit to the line: tens of seconds and hundreds of frames, comfortably above a
    // real pit-box approach.
    private const int MinimumFrames = 200;

    // The host's own clock resumes from zero at the line, so a full second of regression is
    // unambiguous: no legitimate sample produces one.
    private const int ClockDropMs = 1000;

    // The first sample after the line lies within this fraction of the lap's span.
    private const float FirstSampleAfterTheLine = 0.03f;

    /// <summary>Returns true when a run-up was removed and the rest rebased.</summary>
    public static bool Repair(List<TelemetryFrameSlim> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count < MinimumFrames) return false;

        var crossing = FindCrossing(frames);
        // A crossing at 0 leaves nothing to remove. A crossing past 60% would discard most of the
        // lap; with 500 frames the crossing must be at index 300 or below.
        if (crossing <= 0 || crossing > frames.Count * 6 / 10) return false;

        // Trim first, because the distance rebuild measures from the new first frame.
        frames.RemoveRange(0, crossing);
        RebuildPinnedDistance(frames);
        return true;
    }

    /// <summary>
    /// Locates the line crossing from the host's own lap clock and the normalised lap distance: the
    /// clock drops by at least a second, and the new sample appears near the line having come from
    /// the far side of it (or from just past it).
    /// </summary>
    internal static int FindCrossing(IReadOnlyList<TelemetryFrameSlim> frames)
    {
        for (int i = 1; i < frames.Count; i++)
        {
            var before = frames[i - 1];
            var after = frames[i];
            // The earlier clock must be at least a second in, so that a one-second drop is
            // possible.
            if (before.CurrentLapTimeMs < ClockDropMs) continue;
            if (before.CurrentLapTimeMs - after.CurrentLapTimeMs < ClockDropMs) continue;
            if (after.DistanceNorm > FirstSampleAfterTheLine) continue;
            // The earlier sample must sit near the far end (0.9 or more) or just past the line
            // (0.1 or less). The first index that qualifies wins.
            if (before.DistanceNorm >= 0.9f || before.DistanceNorm <= 0.1f) return i;
        }
        return -1;
    }

    private static void RebuildPinnedDistance(List<TelemetryFrameSlim> frames)
    {
        var pinned = frames.Where(frame => frame.DistanceNorm > 0.6f && frame.DistanceNorm < 0.95f && frame.DistanceMeters > 0f).ToArray();
        // At least 20 samples in the 0.6–0.95 band are needed to estimate the lap length.
        if (pinned.Length < 20) return;
        // The median of metres/norm gives the lap length; for example, 3000 m at 0.75 gives 4000
        // m.
        var length = pinned.Select(frame => frame.DistanceMeters / frame.DistanceNorm).Order().ElementAt(pinned.Length / 2);
        // An offset larger than 3% of the length (120 m at 4000 m) means distance is a running
        // total, so shift everything by the first frame's value instead.
        if (RunningTotalOffset(pinned, out var offsetMetres) && MathF.Abs(offsetMetres) > FirstSampleAfterTheLine * length)
        {
            var origin = frames[0].DistanceMeters;
            if (origin <= 0f) return;
            foreach (var frame in frames) frame.DistanceMeters = MathF.Max(0f, frame.DistanceMeters - origin);
            return;
        }
        foreach (var frame in frames)
        {
            // Only the leading part up to 0.55 is corrected; the first frame past it stops the
            // pass.
            if (frame.DistanceNorm > 0.55f) return;
            var derived = frame.DistanceNorm * length;
            // A frame is replaced only when it is off by more than 4% of the length, for example
            // 160 m at 4000 m.
            if (MathF.Abs(frame.DistanceMeters - derived) > 0.04f * length) frame.DistanceMeters = derived;
        }
    }

    private static bool RunningTotalOffset(IReadOnlyList<TelemetryFrameSlim> points, out float offset)
    {
        offset = 0f;
        var early = points.Where(frame => frame.DistanceNorm <= 0.65f).ToArray();
        var late = points.Where(frame => frame.DistanceNorm >= 0.85f).ToArray();
        if (early.Length == 0 || late.Length == 0) return false;
        var earlyNorm = early.Average(frame => frame.DistanceNorm);
        var earlyMetres = early.Average(frame => frame.DistanceMeters);
        var lateNorm = late.Average(frame => frame.DistanceNorm);
        var lateMetres = late.Average(frame => frame.DistanceMeters);
        // At least 0.1 of norm spread is needed for a stable line fit, and the gradient must be
        // positive.
        if (lateNorm - earlyNorm < 0.1f) return false;
        var gradient = (lateMetres - earlyMetres) / (lateNorm - earlyNorm);
        if (gradient <= 0f) return false;
        // The offset is the fitted metres at norm 0.
        offset = earlyMetres - earlyNorm * gradient;
        return true;
    }
}
