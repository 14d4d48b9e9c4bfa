/*
 * Describes a profile of accepted AC builds, CSP versions and CSP builds, together with the
 * validity-signal rules and condition rules that apply to them. Validate checks the whole profile
 * in stages, each throwing an ArgumentException, so callers cannot build on a partial or
 * contradictory profile. IsScalar and CanonicalScalar are internal so other code can compare raw
 * JSON scalar values the same way. Condition observations and the evidence built from them are
 * declared alongside.
 */
using System.Globalization;
using System.Text.Json;
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record AcEligibilityProfile(
    Guid ProfileId,
    string Revision,
    string ValidityAdapterId,
    bool Qualified,
    IReadOnlyList<string> AcBuilds,
    IReadOnlyList<string> CspVersions,
    IReadOnlyList<string> CspBuilds,
    IReadOnlyList<AcValiditySignalRule> ValidityRules,
    IReadOnlyList<AcConditionRule> ConditionRules)
{
    public void Validate()
    {
        // These null and empty checks run first, so the later Any and Select calls never touch a
        // null list; ConditionRules may still be empty.
        if (ProfileId == Guid.Empty || string.IsNullOrWhiteSpace(Revision) || string.IsNullOrWhiteSpace(ValidityAdapterId) || !ExactSet(AcBuilds) || !ExactSet(CspVersions) || !ExactSet(CspBuilds) || ValidityRules is null || ValidityRules.Count == 0 || ConditionRules is null)
            throw new ArgumentException("A complete exact AC eligibility profile is required.");
        // A rule needs at least one mapped value across both lists, and signal ids must be unique
        // by ordinal comparison.
        if (ValidityRules.Any(rule =>
            string.IsNullOrWhiteSpace(rule.SignalId) || rule.ValidValues is null || rule.InvalidValues is null ||
            rule.ValidValues.Count + rule.InvalidValues.Count == 0 ||
            rule.ValidValues.Any(value => !IsScalar(value)) ||
            rule.InvalidValues.Any(value => !IsScalar(value))) || ValidityRules.Select(rule => rule.SignalId).Distinct(StringComparer.Ordinal).Count() != ValidityRules.Count)
            throw new ArgumentException("Validity rules must be unique and explicitly map raw scalar values.");

        // The valid values of each rule are canonicalised once into a set
        // before the rejected values are compared against it.
        foreach (AcValiditySignalRule rule in ValidityRules)
        {
            HashSet<string> valid = rule.ValidValues.Select(CanonicalScalar).ToHashSet(StringComparer.Ordinal);
            // Comparing canonical keys catches the same raw value listed on both sides, such as
            // number 1 in both lists, while string "1" against number 1 does not clash.
            if (rule.InvalidValues.Select(CanonicalScalar).Any(valid.Contains)) throw new ArgumentException("A raw validity value cannot mean both valid and invalid.");
        }
        // ValidityRules is known to be non-empty here, so this throws only when every rule comes
        // from CallbackCutsRaw; at least one rule from another source is required.
        if (ValidityRules.All(rule => rule.Source == AcValiditySignalSource.CallbackCutsRaw)) throw new ArgumentException("Cuts alone cannot define sporting validity.");
        // Each condition needs distinct, non-empty required phases and a target whose JSON kind
        // matches its ValueType; condition ids must be unique by ordinal comparison.
        if (ConditionRules.Any(rule => string.IsNullOrWhiteSpace(rule.ConditionId) || string.IsNullOrWhiteSpace(rule.Source) || string.IsNullOrWhiteSpace(rule.Unit) || !IsScalar(rule.Target) || rule.RequiredPhases is null || rule.RequiredPhases.Count == 0 || rule.RequiredPhases.Distinct().Count() != rule.RequiredPhases.Count || !ValidConditionTarget(rule)) || ConditionRules.Select(rule => rule.ConditionId).Distinct(StringComparer.Ordinal).Count() != ConditionRules.Count)
            throw new ArgumentException("Condition rules must have typed targets, units, sources and explicit coverage.");
    }

    /// <summary>
    /// Null, empty or blank entries fail; ["a","a"] fails, but ["a","A"] passes because comparison
    /// is ordinal.
    /// </summary>
    private static bool ExactSet(IReadOnlyList<string>? values) => values is { Count: > 0 } && values.All(value => !string.IsNullOrWhiteSpace(value)) && values.Distinct(StringComparer.Ordinal).Count() == values.Count;
    // A boolean target must be a JSON true or false: a raw 0 or 1 is not a
    // boolean and must fail rather than be admitted.
    private static bool ValidConditionTarget(AcConditionRule rule) => rule.ValueType switch
    {
        AcConditionValueType.Number => rule.Target.ValueKind == JsonValueKind.Number && FixedDecimal.TryParseNumberText(rule.Target.GetRawText(), out _) && rule.Tolerance is { IsNegative: false },
        AcConditionValueType.Boolean => rule.Target.ValueKind is JsonValueKind.True or JsonValueKind.False && rule.Tolerance is null,
        AcConditionValueType.String => rule.Target.ValueKind == JsonValueKind.String && rule.Tolerance is null,
        _ => false,
    };
    // null is a genuine scalar value, so it is treated as a scalar rather
    // than as a container.
    internal static bool IsScalar(JsonElement value) => value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null;
    /// <summary>
    /// Prefixes keep kinds apart: string "true" becomes "s:true" but boolean true becomes "b:true".
    /// A number that does not fit in a decimal, such as 1e400, falls back to its raw JSON text.
    /// </summary>
    internal static string CanonicalScalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => "s:" + value.GetString(),
        JsonValueKind.True => "b:true",
        JsonValueKind.False => "b:false",
        JsonValueKind.Null => "null",
        JsonValueKind.Number when value.TryGetDecimal(out decimal number) => "n:" + number.ToString(CultureInfo.InvariantCulture),
        _ => "raw:" + value.GetRawText(),
    };
}

/// <summary>
/// One observed condition value, carrying the same condition id, source and unit fields as a
/// condition rule.
/// </summary>
public sealed record AcConditionObservation(string ConditionId, string Source, string Unit,
    JsonElement Value, AcConditionPhase Phase, string SourceEpochId, long Sequence, long ReceivedQpc);
/// <summary>
/// Observations grouped with per-key exhaustiveness flags and a list of recorded gaps.
/// </summary>
public sealed record AcConditionEvidence(IReadOnlyList<AcConditionObservation> Observations,
    IReadOnlyDictionary<string, bool> HistoryExhaustive, IReadOnlyList<string> Gaps);
