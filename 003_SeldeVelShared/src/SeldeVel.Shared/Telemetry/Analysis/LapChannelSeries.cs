/*
 * Holds one channel's values, which pair index by index with a distance axis.
 */
namespace SeldeVel.Shared.Telemetry.Analysis;

public sealed class LapChannelSeries
{
    public required ChannelId Channel { get; init; }
    /// <summary>
    /// ChannelMapper fills this with percent of lap, not metres, when AxisUnit is PercentOfLap.
    /// </summary>
    public required float[] DistanceMeters { get; init; }
    public required float[] Values { get; init; }
    public DistanceAxisUnit AxisUnit { get; init; }
    public ChannelCoverage Coverage { get; init; }
    public int SampleCount => Values.Length;
}
