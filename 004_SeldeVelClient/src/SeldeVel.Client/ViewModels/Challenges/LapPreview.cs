/*
 * Per-lap speed, throttle and brake traces with summary figures, used for a lap preview.
 */
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Client.ViewModels.Challenges;

public sealed record LapPreview(
    double[] Speed,
    double[] Throttle,
    double[] Brake,
    double MaxSpeedKmh,
    double AverageSpeedKmh,
    double FullThrottleRatio,
    double BrakingRatio,
    bool HasPedals = true)
{
}
