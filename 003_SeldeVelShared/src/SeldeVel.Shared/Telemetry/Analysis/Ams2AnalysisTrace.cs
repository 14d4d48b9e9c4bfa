/*
 * Keeps only the longest timed run in a frame trace. A new segment starts where the normalized
 * distance wraps back toward zero, or where the lap timer drops by at least two seconds while
 * distance jumps by 0.1 or more. Each segment is trimmed of leading and trailing frames whose lap
 * time is not positive, and the one with the largest lap-time span wins.
 */
using System;
using System.Collections.Generic;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Shared.Telemetry.Analysis;

public static class Ams2AnalysisTrace
{
    public static List<TelemetryFrameSlim> Prepare(List<TelemetryFrameSlim> frames)
    {
        if (frames.Count < 2) return frames;
        var starts = new List<int> { 0 };
        for (var i = 1; i < frames.Count; i++)
        {
            var previous = frames[i - 1];
            var current = frames[i];
            // For example, 0.98 followed by 0.01 is a wrap, because the previous value is past
            // halfway and the current one is below 0.48.
            var wraparound = previous.DistanceNorm >= 0.5f && current.DistanceNorm < previous.DistanceNorm - 0.5f;
            var pitRejoin = previous.CurrentLapTimeMs - (long)current.CurrentLapTimeMs >= 2000 && Math.Abs(current.DistanceNorm - previous.DistanceNorm) >= 0.1f;
            if (wraparound || pitRejoin) starts.Add(i);
        }
        starts.Add(frames.Count);

        var bestStart = 0;
        var bestEnd = frames.Count;
        long bestDuration = 0;
        for (var segment = 0; segment < starts.Count - 1; segment++)
        {
            var start = starts[segment];
            var end = starts[segment + 1];
            while (start < end && frames[start].CurrentLapTimeMs <= 0) start++;
            if (start == end) continue;
            var last = end - 1;
            while (last > start && frames[last].CurrentLapTimeMs <= 0) last--;
            var duration = (long)frames[last].CurrentLapTimeMs - frames[start].CurrentLapTimeMs;
            if (duration <= bestDuration) continue;
            bestDuration = duration;
            bestStart = start;
            bestEnd = last + 1;
        }
        // If no segment has a positive span, or the best one covers everything, the caller's list
        // is returned as is; otherwise a copy of the range comes back.
        return bestStart == 0 && bestEnd == frames.Count ? frames : frames.GetRange(bestStart, bestEnd - bestStart);
    }
}
