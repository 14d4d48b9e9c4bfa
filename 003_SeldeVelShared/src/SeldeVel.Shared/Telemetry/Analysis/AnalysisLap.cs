/*
 * Holds one lap prepared for analysis: its identity, timing, validity and per-channel series, plus
 * the source frames, which are left out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.Telemetry.Analysis;

public sealed class AnalysisLap
{
    public Guid SessionId { get; init; }
    public int LapNumber { get; init; }
    public int SequenceIndex { get; init; }
    public string Label { get; init; } = string.Empty;
    public int LapTimeMs { get; init; }
    public bool IsValid { get; init; }
    public Dictionary<ChannelId, LapChannelSeries> Channels { get; init; } = [];
    
    [JsonIgnore]
    public IReadOnlyList<TelemetryFrameSlim>? SourceFrames { get; init; }
}
