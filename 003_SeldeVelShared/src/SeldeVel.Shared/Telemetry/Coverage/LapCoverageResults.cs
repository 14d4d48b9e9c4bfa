/*
 * Holds assessment outputs: per-channel sample counts, gap statistics and open/close observation
 * flags, and a per-condition state string with a trust flag.
 */
namespace SeldeVel.Shared.Telemetry.Coverage;

public sealed record LapCoverageChannelResult(
    string ChannelId,
    string Unit,
    string Source,
    long ObservedSampleCount,
    long ExpectedSampleCount,
    long GapCount,
    long LongestGapQpcTicks,
    long UnclassifiedGapCount,
    bool ObservedAtOpen,
    bool ObservedAtClose);

public sealed record LapCoverageConditionResult(string ConditionId, string Unit, string Source, string State, bool Trusted);
