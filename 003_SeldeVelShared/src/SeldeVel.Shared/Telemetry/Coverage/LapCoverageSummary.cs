/*
 * Holds the result of one coverage lap and converts it to and from JSON. ToEvidence writes a
 * schema-tagged object with the state, per-channel counts as strings and the given condition
 * results, and FromEvidence parses those strings back. ToLocalDiagnostics writes what evidence
 * leaves out: timestamps, totals, epoch ids and the open/close observation flags. A round trip
 * through evidence therefore returns empty epochs, zero timestamps and totals, and false flags.
 */
using System.Globalization;
using System.Text.Json;

namespace SeldeVel.Shared.Telemetry.Coverage;

public sealed record LapCoverageSummary( LapCoverageState State, IReadOnlyList<LapCoverageChannelResult> Channels, IReadOnlyList<Guid> SourceEpochIds, 
                                        long OpenQpc, long CloseQpc, long SampleCount, long DisturbanceCount)
{
    /// <summary>
    /// FromEvidence accepts only this exact tag and rejects any other value.
    /// </summary>
    public const string EvidenceSchema = "seldevel.lap-coverage.v1";
    
    public JsonElement ToEvidence(IReadOnlyList<LapCoverageConditionResult> conditions)
    {
        ArgumentNullException.ThrowIfNull(conditions);
        // Channel keys are spelled out in camelCase, while condition entries take the property
        // names as declared; conditions are written but never read back.
        return JsonSerializer.SerializeToElement(
                                    new
                                    {
                                        schema = EvidenceSchema,
                                        state = State.ToString(),
                                        channels = Channels.Select(item => new { channelId = item.ChannelId, unit = item.Unit, source = item.Source, observedSampleCount = item.ObservedSampleCount.ToString(), expectedSampleCount = item.ExpectedSampleCount.ToString(), gapCount = item.GapCount.ToString(),  longestGapQpcTicks = item.LongestGapQpcTicks.ToString(), unclassifiedGapCount = item.UnclassifiedGapCount.ToString() }),
                                        conditions = conditions.Select(item => new { item.ConditionId, item.Unit, item.Source, item.State, item.Trusted }) });
    }

    public JsonElement ToLocalDiagnostics() => JsonSerializer.SerializeToElement(
                                                        new
                                                        {
                                                            openQpc = OpenQpc.ToString(),
                                                            closeQpc = CloseQpc.ToString(),
                                                            sampleCount = SampleCount.ToString(),
                                                            disturbanceCount = DisturbanceCount.ToString(),
                                                            sourceEpochIds = SourceEpochIds,
                                                            channels = Channels.Select(item => new { item.ChannelId, item.ObservedAtOpen, item.ObservedAtClose })
                                                        });
    
    public static LapCoverageSummary? FromEvidence(JsonElement evidence)
    {
        try
        {
            // Input that is not an object, has another schema tag, or has a state name not defined
            // in the enum returns null instead of throwing.
            if (evidence.ValueKind != JsonValueKind.Object ||
                    evidence.GetProperty("schema").GetString() != EvidenceSchema ||
                    !Enum.TryParse(evidence.GetProperty("state").GetString(), out LapCoverageState state))
                return null;
            
            JsonElement evidenceChannelJsonElement = evidence.GetProperty("channels");
            LapCoverageChannelResult[] evidenceChannelResult = evidenceChannelJsonElement.EnumerateArray()
                .Select(item => new LapCoverageChannelResult(
                                                    item.GetProperty("channelId").GetString()!,
                                                    item.GetProperty("unit").GetString()!,
                                                    item.GetProperty("source").GetString()!,
                                                    ReadNumber(item, "observedSampleCount"),
                                                    ReadNumber(item, "expectedSampleCount"),
                                                    ReadNumber(item, "gapCount"),
                                                    ReadNumber(item, "longestGapQpcTicks"),
                                                    ReadNumber(item, "unclassifiedGapCount"),
                                                    false,
                                                    false)).ToArray();
            return new LapCoverageSummary(state, evidenceChannelResult, [], 0, 0, 0, 0);
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException or OverflowException)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Expects the count as a JSON string holding an integer, the same form ToEvidence writes, and
    /// parses it with the invariant culture.
    /// </summary>
    internal static long ReadNumber(JsonElement item, string name) => long.Parse(item.GetProperty(name).GetString()!, CultureInfo.InvariantCulture);
}
