/*
 * Defines thresholds for thinning telemetry frames by input change and time gap. Compress returns
 * a new list that holds every input frame in its original order, or an empty list for null or
 * empty input.
 */
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry;

public static class InputDeadbandCompressor
{
    public const bool FullFidelity = true;
    public const float ThrottleBrakeClutchThreshold = 0.002f;
    public const float SteeringDegreesThreshold = 0.05f;
    public const float SpeedKmhThreshold = 0.15f;
    public const double MaxGapMs = 16.0;

    public static List<TelemetryFrameSlim> Compress(List<TelemetryFrameSlim> frames)
    {
        if (frames == null || frames.Count == 0)
            return new List<TelemetryFrameSlim>();

        return new List<TelemetryFrameSlim>(frames);
    }

    private static bool ShouldKeep(TelemetryFrameSlim last, TelemetryFrameSlim current)
    {
        // A frame is kept once 16 ms have passed since the previous one, with a negative gap
        // counted as zero. It is also kept when any input moves by at least its threshold:
        // throttle going from 0.500 to 0.502 qualifies, but a steering change of 0.04 degrees
        // alone does not.
        var gapMs = (current.Timestamp - last.Timestamp).TotalMilliseconds;
        if (gapMs < 0) gapMs = 0;
        if (gapMs >= MaxGapMs)
            return true;

        if (Math.Abs(current.Throttle - last.Throttle) >= ThrottleBrakeClutchThreshold) return true;
        if (Math.Abs(current.Brake - last.Brake) >= ThrottleBrakeClutchThreshold) return true;
        if (Math.Abs(current.Clutch - last.Clutch) >= ThrottleBrakeClutchThreshold) return true;
        if (Math.Abs(current.SteeringAngle - last.SteeringAngle) >= SteeringDegreesThreshold) return true;
        if (Math.Abs(current.SpeedKmh - last.SpeedKmh) >= SpeedKmhThreshold) return true;

        return false;
    }
}
