/*
 * Parses and validates a clock error model from a JSON object whose values are all strings, with
 * the numeric fields written as decimal digit strings. It also converts milliseconds and UTC ticks
 * into QPC counts. TryParse requires exactly the seven known keys, each appearing once. It reads
 * the two text fields and the five numbers, builds the record, and returns it only when IsValid
 * holds; any failure yields null.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace SeldeVel.Shared.Challenges;
public sealed record AttemptClockModel(string ClockModelId, string Schema, string Algorithm, long MaxAbsRateErrorPpm, long ResolutionMarginUtcTicks, long MaxAnchorRoundTripMs, long MaxAnchorAgeMs, long SourceToQpcCorrespondenceMarginUtcTicks)
{
    public const string SchemaId = "seldevel.clock-error-model.v1";
    public const string AlgorithmId = "estimated-finish-v1";
    private static readonly string[] Keys = new[] { "schema", "algorithm", "maxAbsRateErrorPpm", "resolutionMarginUtcTicks", "maxAnchorRoundTripMs", "maxAnchorAgeMs", "sourceToQpcCorrespondenceMarginUtcTicks" };
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(ClockModelId)
        && Schema == SchemaId
        && Algorithm == AlgorithmId
        && MaxAbsRateErrorPpm is >= 0 and < 1_000_000
        && ResolutionMarginUtcTicks >= 0
        && MaxAnchorRoundTripMs >= 1
        && MaxAnchorAgeMs >= 1
        && SourceToQpcCorrespondenceMarginUtcTicks >= 0;
    public static AttemptClockModel? TryParse(string clockModelId, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) { return null; }
        var members = value.EnumerateObject().ToArray();
        // The length check rejects extra keys, and the per-key count of exactly one rejects
        // duplicated or missing keys.
        if (members.Length != Keys.Length || !Keys.All(key => members.Count(item => item.Name == key) == 1)) { return null; }
        static string? String(JsonElement root, string key) => root.GetProperty(key).ValueKind == JsonValueKind.String ? root.GetProperty(key).GetString() : null;
        static long? Number(JsonElement root, string key)
        {
            var raw = String(root, key);
            // Accepts only canonical unsigned digits: "0" passes, but "007", "-5" and "" fail. A
            // 19-digit value above long.MaxValue fails in TryParse.
            return raw is not null && raw.Length is > 0 and <= 19 && raw.All(char.IsAsciiDigit) && (raw.Length == 1 || raw[0] != '0') && long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }
        var schema = String(value, "schema");
        var algorithm = String(value, "algorithm");
        // Skipping the two text keys leaves numbers[0..4] in Keys order, which matches the
        // constructor's parameter order.
        var numbers = Keys.Skip(2).Select(key => Number(value, key)).ToArray();
        if (schema is null || algorithm is null || numbers.Any(item => item is null)) { return null; }
        var model = new AttemptClockModel(clockModelId, schema, algorithm, numbers[0]!.Value, numbers[1]!.Value, numbers[2]!.Value, numbers[3]!.Value, numbers[4]!.Value);
        return model.IsValid ? model : null;
    }
    /// <summary>
    /// Truncating division rounds down for non-negative inputs; for example, 1500 ms at 3,000,000
    /// Hz gives 4,500,000.
    /// </summary>
    public static BigInteger MillisecondsToQpcFloor(BigInteger milliseconds, BigInteger frequency) => milliseconds * frequency / 1000;
    /// <summary>
    /// UTC ticks are 100 ns, so there are 10,000,000 per second. Adding 9,999,999 before dividing
    /// rounds up: 1 tick at 3,000,000 Hz gives 12,999,999 / 10,000,000, which is 1.
    /// </summary>
    public static BigInteger UtcTicksToQpcCeil(BigInteger ticks, BigInteger frequency) => (ticks * frequency + 9_999_999) / 10_000_000;
}
public sealed record CrossingQpcInterval(string EpochId, long Low, long High);
public sealed record LapTimeEvidence(LapTimeEvidenceStatus Status, string Revision, string ClockModelId, Guid? CanonicalAnchorId, IReadOnlyList<Guid> AnchorIds, string? ComputedFinishUtcTicks, string? FinishEarliestUtcTicks, string? FinishLatestUtcTicks, IReadOnlyList<string> AmbiguityReasons);
