/*
 * Holds per-section metadata for car setup fields: a display name, a tab, help text, a numeric
 * range with a step, and optional discrete values and labels, plus the car's fixed drivetrain
 * ratios. AcSetupCatalog maps section ids to these definitions. TryGetField falls back through
 * looser forms of the id until one of them matches.
 */
using System.Globalization;
namespace SeldeVel.Shared.Setups;

public sealed class AcSetupFieldDef
{
    public string SectionId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Tab { get; init; } = "Otros";

    public string? Help { get; init; }

    public double? Min { get; init; }

    public double? Max { get; init; }

    public double? Step { get; init; }

    public int ShowClicksMode { get; init; }

    public IReadOnlyList<double>? DiscreteValues { get; init; }

    public IReadOnlyList<string>? DiscreteLabels { get; init; }

    public string? RangeCaption { get; init; }

    /// <summary>
    /// This is the number of steps between Min and Max, rounded to the nearest whole number. For
    /// example, Min 0, Max 10 and Step 0.5 give 20. It is null when either bound is missing or Step
    /// is missing or zero, which also avoids a division by zero.
    /// </summary>
    public int? MaxClicks =>
        Min.HasValue && Max.HasValue && Step is { } s && s != 0
            ? (int)Math.Round((Max.Value - Min.Value) / s)
            : null;

    public string RangeLabel
    {
        get
        {
            // With no bounds there is no range to show. For example, Min 0, Max 2.5 and Step 0.25
            // give "0 – 2.5 · paso 0.25". A zero or missing step drops the "paso" part.
            if (!Min.HasValue || !Max.HasValue) return string.Empty;
            var core = Format(Min.Value) + " – " + Format(Max.Value);
            return Step is { } s && s != 0 ? $"{core} · paso {Format(s)}" : core;
        }
    }

    /// <summary>
    /// Whole numbers print with no decimals and other values print with up to three, so 1.23456
    /// becomes "1.235". The invariant culture keeps "." as the separator.
    /// </summary>
    private static string Format(double v) =>
        v == Math.Truncate(v) ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.###", CultureInfo.InvariantCulture);
}

public sealed class AcDrivetrainInfo
{
    public IReadOnlyList<double> ForwardGears { get; init; } = Array.Empty<double>();

    public double? FinalRatio { get; init; }

    public double? ReverseRatio { get; init; }

    public int GearCount { get; init; }
}

public sealed class AcSetupCatalog
{
    /// <summary>
    /// The default dictionary ignores case when matching section ids.
    /// </summary>
    public IReadOnlyDictionary<string, AcSetupFieldDef> Fields { get; init; } =
        new Dictionary<string, AcSetupFieldDef>(StringComparer.OrdinalIgnoreCase);

    public AcDrivetrainInfo Drivetrain { get; init; } = new();

    public bool HasLimits { get; init; }

    /// <summary>
    /// Tries four lookups in order: the exact id, the id after StripCompoundSuffix, the id from
    /// ResolveCatalogId, and that resolved id stripped. Each stripped form is looked up only when
    /// stripping changed the string. If every lookup fails, def is null and the result is false.
    /// </summary>
    public bool TryGetField(string sectionId, out AcSetupFieldDef? def)
    {
        if (Fields.TryGetValue(sectionId, out def))
            return true;

        var normalized = AssettoCorsaSetupCatalog.StripCompoundSuffix(sectionId);
        if (!string.Equals(normalized, sectionId, StringComparison.OrdinalIgnoreCase) &&
            Fields.TryGetValue(normalized, out def))
            return true;

        var family = AssettoCorsaSetupCatalog.ResolveCatalogId(sectionId);
        if (family is not null && Fields.TryGetValue(family, out def))
            return true;

        if (family is not null)
        {
            var familyNormalized = AssettoCorsaSetupCatalog.StripCompoundSuffix(family);
            if (!string.Equals(familyNormalized, family, StringComparison.OrdinalIgnoreCase) &&
                Fields.TryGetValue(familyNormalized, out def))
                return true;
        }

        def = null;
        return false;
    }
}
