/*
 * Holds rival car state and sparse rival trace points, and converts a trace into chart frames.
 * RivalTrace.ToSlim copies distance, speed and lap time into TelemetryFrameSlim and marks every
 * frame valid. It also adds a distance normalised against the largest distance in the trace.
 */
using System.Collections.Generic;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Telemetry;

public class RivalEntry
{
    public int CarIndex { get; set; }
    public int CarId { get; set; }
    public int LeaderboardPosition { get; set; }
    public float WorldX { get; set; }
    public float WorldY { get; set; }
    public float WorldZ { get; set; }
    public float LapDistanceMeters { get; set; }
    public int? CurrentLapTimeMs { get; set; }
    public bool IsPlayer { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CarModel { get; set; } = string.Empty;
    public int LastLapTimeMs { get; set; }
    public int BestLapTimeMs { get; set; }
    public int BestSector1Ms { get; set; }
    public int BestSector2Ms { get; set; }
    public int BestSector3Ms { get; set; }
    public int LapsCompleted { get; set; }
    public float SpeedKmh { get; set; }
    public bool IsLapInvalidated { get; set; }
}

public class RivalTracePoint
{
    public float DistanceMeters { get; set; }
    public float SpeedKmh { get; set; }
    public int CurrentLapTimeMs { get; set; }
}

public static class RivalTrace
{
    public const int MinPointsForCompare = 8;

    /// <summary>
    /// Null or empty input yields a new empty list. One pass finds the maximum distance and a
    /// second builds frames in input order; with a max of 5000 m, a point at 1250 m gets
    /// DistanceNorm 0.25. If the max is 1 m or less, every DistanceNorm is 0, which also avoids
    /// dividing by zero.
    /// </summary>
    public static List<TelemetryFrameSlim> ToSlim(IReadOnlyList<RivalTracePoint>? points)
    {
        var frames = new List<TelemetryFrameSlim>();
        if (points is null || points.Count == 0)
        {
            return frames;
        }

        float maxDist = 0f;
        for (int i = 0; i < points.Count; i++)
        {
            if (points[i].DistanceMeters > maxDist)
            {
                maxDist = points[i].DistanceMeters;
            }
        }

        for (int i = 0; i < points.Count; i++)
        {
            RivalTracePoint p = points[i];
            frames.Add(new TelemetryFrameSlim
            {
                DistanceMeters = p.DistanceMeters,
                DistanceNorm = maxDist > 1f ? p.DistanceMeters / maxDist : 0f,
                SpeedKmh = p.SpeedKmh,
                CurrentLapTimeMs = p.CurrentLapTimeMs,
                IsValid = true
            });
        }

        return frames;
    }
}
