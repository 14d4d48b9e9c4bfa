/*
 * Repairs a player trace in which the distance value repeats across several samples.
 * SpreadScoringPlateaus finds each run of frames whose distance stays within 1 mm of the run's
 * first frame. If the next frame after the run is ahead, the run is spread toward it by integrated
 * speed. If the run reaches the end of the trace, distances are extrapolated from speed and time.
 * Frames are edited in place.
 */
using System;
using System.Collections.Generic;

namespace SeldeVel.Shared.Telemetry;

public static class SplineDistance
{
    private const float EpsilonMeters = 0.001f;

    public static void PreparePlayerTrace(IList<TelemetryFrameSlim> frames, string simulatorId)
    {
        // Traces from this simulator id are left untouched; every other id is processed.
        if (string.Equals(simulatorId, "PISTAMotorsport", StringComparison.Ordinal))
        {
            return;
        }

        SpreadScoringPlateaus(frames);
    }

    /// <summary>
    /// Lists with fewer than three frames are left alone. A run whose following frame is not ahead
    /// of it, such as a distance drop, is skipped without change.
    /// </summary>
    public static void SpreadScoringPlateaus(IList<TelemetryFrameSlim> frames)
    {
        if (frames is null || frames.Count < 3)
        {
            return;
        }

        int i = 0;
        while (i < frames.Count - 1)
        {
            int end = i;
            while (end + 1 < frames.Count && SameStamp(frames[i], frames[end + 1]))
            {
                end++;
            }

            if (end == i)
            {
                i++;
                continue;
            }

            int next = end + 1;
            if (next < frames.Count && frames[next].DistanceMeters > frames[i].DistanceMeters + EpsilonMeters)
            {
                LerpRun(frames, i, next);
                i = next;
                continue;
            }

            if (next >= frames.Count)
            {
                IntegrateTail(frames, i, end);
                return;
            }

            i = next;
        }
    }

    private static bool SameStamp(TelemetryFrameSlim anchor, TelemetryFrameSlim sample)
    {
        return sample.DistanceMeters <= anchor.DistanceMeters + EpsilonMeters
            && sample.DistanceMeters >= anchor.DistanceMeters - EpsilonMeters;
    }

    /// <summary>
    /// Keeps both endpoints and places each interior frame at the fraction of cumulative speed ×
    /// time covered so far, e.g. distances 100, 100, 100, 130 with equal speeds and gaps become
    /// 100, 110, 120, 130. Lap times use the same fraction only when the end time is later than the
    /// start. When the integrated distance is under 1 mm, frames are spaced evenly by index.
    /// </summary>
    private static void LerpRun(IList<TelemetryFrameSlim> frames, int start, int end)
    {
        if (end <= start + 1)
        {
            return;
        }

        float d0 = frames[start].DistanceMeters;
        float d1 = frames[end].DistanceMeters;
        int t0 = frames[start].CurrentLapTimeMs;
        int t1 = frames[end].CurrentLapTimeMs;
        bool haveTime = t1 > t0;

        double totalMeters = 0;
        var integrated = new double[end - start + 1];
        for (int j = start + 1; j <= end; j++)
        {
            totalMeters += SegmentMeters(frames[j - 1], frames[j]);
            integrated[j - start] = totalMeters;
        }

        for (int j = start + 1; j < end; j++)
        {
            double frac = totalMeters > 1e-3
                ? integrated[j - start] / totalMeters
                : (double)(j - start) / (end - start);

            frames[j].DistanceMeters = d0 + (float)((d1 - d0) * frac);
            if (haveTime)
            {
                frames[j].CurrentLapTimeMs = t0 + (int)Math.Round((t1 - t0) * frac);
            }
        }
    }

    /// <summary>
    /// Each frame's distance becomes the previous one plus speed × dt, and its lap time is advanced
    /// by dt only when it does not already exceed the previous time.
    /// </summary>
    private static void IntegrateTail(IList<TelemetryFrameSlim> frames, int start, int end)
    {
        for (int j = start + 1; j <= end; j++)
        {
            double meters = SegmentMeters(frames[j - 1], frames[j]);
            frames[j].DistanceMeters = frames[j - 1].DistanceMeters + (float)meters;

            if (frames[j].CurrentLapTimeMs <= frames[j - 1].CurrentLapTimeMs)
            {
                double dt = SampleDtSeconds(frames[j - 1], frames[j]);
                frames[j].CurrentLapTimeMs = frames[j - 1].CurrentLapTimeMs + (int)Math.Round(dt * 1000.0);
            }
        }
    }

    private static double SegmentMeters(TelemetryFrameSlim a, TelemetryFrameSlim b)
    {
        double speedMs = ((a.SpeedKmh + b.SpeedKmh) / 2.0) / 3.6;
        if (speedMs < 0)
        {
            speedMs = 0;
        }

        return speedMs * SampleDtSeconds(a, b);
    }

    /// <summary>
    /// Gaps that are zero, negative or over half a second are replaced by 0.03 s, so a bad
    /// timestamp cannot produce a huge or negative step.
    /// </summary>
    private static double SampleDtSeconds(TelemetryFrameSlim a, TelemetryFrameSlim b)
    {
        double dt = (b.Timestamp - a.Timestamp).TotalSeconds;
        if (dt <= 0 || dt > 0.5)
        {
            return 0.03;
        }

        return dt;
    }
}
