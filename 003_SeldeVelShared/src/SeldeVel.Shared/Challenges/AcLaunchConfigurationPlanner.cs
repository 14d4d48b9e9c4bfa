/*
 * Builds a list of INI edits from a rule's condition and aid values, using the mapping tables in
 * the bundle's capability profile. Plan checks the schema strings of both, then requires each rule
 * value to match exactly one mapping by id, encodes the value and resolves its destination file,
 * section and key. Conditions become 0/1, an enum lookup or an exact scaled decimal; aids go
 * through the mapping's mode table and are checked against its encoding. The first problem returns
 * a failed plan with a code and no edits; otherwise the edits are checked for duplicates and
 * sorted by file, section and key.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace SeldeVel.Shared.Challenges;

public sealed record LaunchConfigurationEdit(string TargetFile, string Section, string Key, string Value);
public sealed record LaunchConfigurationPlan(bool Ok, string Code, IReadOnlyList<LaunchConfigurationEdit> Edits)
{
    public static LaunchConfigurationPlan Fail(string code) => new(false, code, Array.Empty<LaunchConfigurationEdit>());
}

public static class AcLaunchConfigurationPlanner
{
    private static readonly string[] Files = ["race.ini", "assists.ini", "extension/weather_fx.ini"];
    public static LaunchConfigurationPlan Plan(AgentAuthorizationBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (!Object(bundle.CapabilityProfile, "observationPolicy", out var observation) || !Object(observation, "launchConfiguration", out var launch) ||
            Text(launch, "schema") != "seldevel.ac-launch-configuration.v1" || !Array(launch, "conditionMappings", out var conditionMappings) || !Array(launch, "aidMappings", out var aidMappings))
            return LaunchConfigurationPlan.Fail("launch_configuration_missing");
        if (!Object(bundle.Rule, "conditions", out var conditions) || Text(conditions, "schema") != "seldevel.challenge-conditions.v1" || !Array(conditions, "values", out var ruleConditions) ||
            !Object(bundle.Rule, "aidsPolicy", out var aids) || Text(aids, "schema") != "seldevel.challenge-aids-policy.v1" || !Array(aids, "values", out var ruleAids))
            return LaunchConfigurationPlan.Fail("rule_policies_invalid");
        // Mappings are grouped rather than keyed directly, so an id listed twice reaches the
        // lookup below and fails its single-match check instead of throwing here.
        var conditionsById = conditionMappings.GroupBy(item => Text(item, "conditionId") ?? "").ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var aidsById = aidMappings.GroupBy(item => Text(item, "aidId") ?? "").ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var edits = new List<LaunchConfigurationEdit>();
        foreach (var value in ruleConditions)
        {
            var id = Text(value, "conditionId");
            if (id is null || !conditionsById.TryGetValue(id, out var found) || found.Length != 1) return LaunchConfigurationPlan.Fail("condition_not_mapped_exactly_once");
            var mapping = found[0];
            if (!value.TryGetProperty("value", out var raw) || !FixedDecimal.TryParseCanonical(raw, out var source)) return LaunchConfigurationPlan.Fail("condition_value_invalid");
            // Units are compared as ordinal text, and they count as equal when both are absent.
            if (Text(value, "unit") != Text(mapping, "sourceUnit")) return LaunchConfigurationPlan.Fail("condition_unit_mismatch");
            var encoded = EncodeCondition(mapping, source);
            if (encoded is null) return LaunchConfigurationPlan.Fail("condition_not_representable");
            var edit = Destination(mapping, encoded);
            if (edit is null) return LaunchConfigurationPlan.Fail("mapping_destination_invalid");
            edits.Add(edit);
        }
        foreach (var aidValue in ruleAids)
        {
            var aidId = Text(aidValue, "aidId"); var mode = Text(aidValue, "mode");
            if (aidId is null || mode is null || !aidsById.TryGetValue(aidId, out var found) || found.Length != 1) return LaunchConfigurationPlan.Fail("aid_not_mapped_exactly_once");
            var mapping = found[0];
            // allowedModes maps each mode name to the literal string written to the file. A mode
            // missing from it, or given a non-string value, is rejected.
            if (!Object(mapping, "allowedModes", out var modes) || !modes.TryGetProperty(mode, out var modeValue) || modeValue.ValueKind != JsonValueKind.String) return LaunchConfigurationPlan.Fail("aid_mode_not_allowed");
            var encoded = modeValue.GetString()!;
            var encoding = Text(mapping, "encoding");
            var valid = encoding switch
            {
                "boolean-01" => encoded is "0" or "1",
                "integer" => BigInteger.TryParse(encoded, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var canonical) && encoded == canonical.ToString(CultureInfo.InvariantCulture),
                "enum" => encoded.Length > 0,
                _ => false
            };
            if (!valid) return LaunchConfigurationPlan.Fail("aid_encoding_invalid");
            var edit = Destination(mapping, encoded);
            if (edit is null) return LaunchConfigurationPlan.Fail("mapping_destination_invalid");
            edits.Add(edit);
        }
        // Destinations clash when the file matches exactly and the section and key match ignoring
        // case, which is how AcIni looks them up.
        if (edits.Select(item => (item.TargetFile, item.Section.ToUpperInvariant(), item.Key.ToUpperInvariant())).Distinct().Count() != edits.Count) return LaunchConfigurationPlan.Fail("duplicate_destination");
        // Sorting by file, then section, then key, gives a stable order whatever order the rule
        // lists its values in.
        return new LaunchConfigurationPlan(true, "ok", edits.OrderBy(item => item.TargetFile, StringComparer.Ordinal).ThenBy(item => item.Section, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase).ToArray());
    }
    private static LaunchConfigurationEdit? Destination(JsonElement mapping, string value)
    {
        var file = Text(mapping, "targetFile"); var section = Text(mapping, "section"); var key = Text(mapping, "key");
        // Sections and keys are limited to 64 ASCII letters, digits or underscores. Values may not
        // be empty or hold control characters such as line breaks, which would split the INI line.
        return file is null || !Files.Contains(file) || !SafeName(section) || !SafeName(key) || value.Length == 0 || value.Any(char.IsControl) ? null : new LaunchConfigurationEdit(file, section!, key!, value);
    }
    private static bool SafeName(string? value) => !string.IsNullOrEmpty(value) && value.Length <= 64 && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    private static string? EncodeCondition(JsonElement mapping, FixedDecimal value)
    {
        switch (Text(mapping, "encoding"))
        {
            case "boolean-01":
                return value == FixedDecimal.Zero ? "0" : value == FixedDecimal.Create(BigInteger.One, 0) ? "1" : null;
            case "enum":
                // The value's plain-string form is used as the property name in allowedValues, and
                // that entry's string is written out.
                return Object(mapping, "allowedValues", out var values) && values.TryGetProperty(value.ToPlainString(), out var encoded) && encoded.ValueKind == JsonValueKind.String ? encoded.GetString() : null;
            case "integer":
            case "fixed-point":
                // Integer encoding still needs scale and offset but keeps zero target decimal
                // places, because targetDecimalPlaces is read only for fixed-point.
                return EncodeScaled(mapping, value, Text(mapping, "encoding") == "fixed-point");
            default:
                return null;
        }
    }
    private static string? EncodeScaled(JsonElement mapping, FixedDecimal value, bool applyScale)
    {
        if (!mapping.TryGetProperty("scale", out var scaleJson) || !FixedDecimal.TryParseCanonical(scaleJson, out var scale) || scale.IsZero || !mapping.TryGetProperty("offset", out var offsetJson) || !FixedDecimal.TryParseCanonical(offsetJson, out var offset)) return null;
        var target = 0;
        if (applyScale && (!mapping.TryGetProperty("targetDecimalPlaces", out var targetJson) || !targetJson.TryGetInt32(out target) || target is < 0 or > 15)) return null;
        // The product of the mantissas has as many decimal places as value and scale together.
        // width widens this to the offset's places if those are more, so the sum is exact before
        // Round brings it to the target places.
        var source = value.DecimalPlaces + scale.DecimalPlaces; var width = Math.Max(offset.DecimalPlaces, source);
        var scaled = Round(value.Mantissa * scale.Mantissa * BigInteger.Pow(10, width - source) + offset.ScaledTo(width), width, target, Text(mapping, "rounding"));
        return scaled is { } exact ? Render(exact, target) : null;
    }
    private static BigInteger? Round(BigInteger numerator, int from, int to, string? rule)
    {
        // Widening needs no rounding: 12 at 0 places becomes 1200 at 2.
        if (from <= to) return numerator * BigInteger.Pow(10, to - from);
        var denominator = BigInteger.Pow(10, from - to); var quotient = BigInteger.DivRem(numerator, denominator, out var remainder);
        if (remainder.IsZero) return quotient;
        // DivRem truncates toward zero, so a negative inexact quotient is one above the floor. For
        // example, -1250 over 100 gives quotient -12 and remainder -50, so the floor is -13.
        var floor = numerator.Sign < 0 ? quotient - BigInteger.One : quotient;
        if (rule == "floor") return floor;
        // The remainder is non-zero here, so the ceiling is the floor plus one.
        if (rule == "ceil") return floor + BigInteger.One;
        // A missing or unknown rule fails only when rounding is needed; exact results pass under
        // any rule.
        if (rule is not ("half-up" or "half-even")) return null;
        // Comparing twice the remainder's size with the divisor places it below, at or above
        // halfway, and up moves away from zero. For -1250 rounded to 0 places, 100 equals 100, so
        // half-up gives -13 and half-even keeps the even -12.
        var magnitude = BigInteger.Abs(remainder) * 2; var compare = magnitude.CompareTo(denominator);
        var up = numerator.Sign < 0 ? quotient - BigInteger.One : quotient + BigInteger.One;
        if (compare < 0) return quotient;
        if (compare > 0) return up;
        return rule == "half-up" ? up : quotient.IsEven ? quotient : up;
    }
    private static string Render(BigInteger scaled, int places)
    {
        // Padding keeps at least one digit before the point: 5 at 2 places becomes "005", then
        // "0.05", and -5 becomes "-0.05".
        var digits = BigInteger.Abs(scaled).ToString(CultureInfo.InvariantCulture); if (places > 0) digits = digits.PadLeft(places + 1, '0');
        var magnitude = places == 0 ? digits : digits[..^places] + "." + digits[^places..];
        return scaled.Sign < 0 && !scaled.IsZero ? "-" + magnitude : magnitude;
    }
    /// <summary>
    /// These helpers return null or false instead of throwing when the parent is not an object or
    /// the property has another kind, so chained lookups on absent nodes simply fail.
    /// </summary>
    private static string? Text(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static bool Object(JsonElement parent, string name, out JsonElement value)
    {
        value = default;
        return parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Object;
    }
    private static bool Array(JsonElement parent, string name, out JsonElement[] items)
    {
        items = System.Array.Empty<JsonElement>();
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return false;
        items = value.EnumerateArray().ToArray();
        return true;
    }
}
