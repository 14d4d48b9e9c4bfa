/*
 * Describes the inputs of a lap-coverage assessment: channel specs, a configuration holding 1 to
 * MaxChannels of them with sample timing in QPC ticks, and one record per telemetry sample.
 * Nothing is checked until Validate is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldeVel.Shared.Telemetry.Coverage;

/// <summary>
/// Trusted channel contract used by a lap-coverage assessment. Units are assessment inputs only; no conversion is performed here.
/// </summary>
public sealed record LapCoverageChannelSpec(
    string ChannelId,
    string Unit,
    string Source,
    LapChannelMask RequiredMask = LapChannelMask.None);

public sealed record LapCoverageConfig(
    IReadOnlyList<LapCoverageChannelSpec> Channels,
    long ExpectedSampleIntervalQpcTicks,
    long GapThresholdQpcTicks)
{
    public const int MaxChannels = 64;

    public void Validate()
    {
        // Every failure throws the same ArgumentException; e.g. an interval of 100 with a gap
        // threshold of 50 fails, and ChannelIds compare ordinally, so two "Rpm" entries fail while
        // "Rpm" and "rpm" pass.
        if (Channels is null || Channels.Count is < 1 or > MaxChannels
            || ExpectedSampleIntervalQpcTicks <= 0
            || GapThresholdQpcTicks < ExpectedSampleIntervalQpcTicks
            || Channels.Any(item => string.IsNullOrWhiteSpace(item.ChannelId) || string.IsNullOrWhiteSpace(item.Unit) || string.IsNullOrWhiteSpace(item.Source))
            || Channels.Select(item => item.ChannelId).Distinct(StringComparer.Ordinal).Count() != Channels.Count)
            throw new ArgumentException("A complete, qualified coverage configuration is required.");
    }
}

public readonly record struct LapCoverageSample(
    long Qpc,
    long Sequence,
    Guid SourceEpochId,
    bool PhysicsAvailable,
    bool Replay,
    LapChannelMask Published);
