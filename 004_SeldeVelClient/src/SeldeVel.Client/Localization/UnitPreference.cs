/*
 * Defines the two canonical unit-system tokens, folds loose user or stored input onto them, and
 * builds the localized picker options for settings.
 */
namespace SeldeVel.Client.Localization;

/// <summary>
/// User-facing measurement system (Settings → <c>ui_units</c>).
/// Simulator data stays metric internally; imperial only affects display when chosen.
/// </summary>
public sealed class UnitSystemOption
{
    public string Code { get; init; } = UnitPreference.Metric;

    public string Label { get; init; } = string.Empty;
}

/// <summary>Canonical <c>ui_units</c> strings and pickers.</summary>
public static class UnitPreference
{
    public const string Metric = "metric";
    public const string Imperial = "imperial";
    public const string DefaultSystem = Metric;

    /// <summary>
    /// Labels are translated at call time, so a list built before a language change keeps the old
    /// text.
    /// </summary>
    public static IReadOnlyList<UnitSystemOption> CreateOptions() =>
    [
        new UnitSystemOption { Code = Metric, Label = Loc.T("settings.unitsMetric") },
        new UnitSystemOption { Code = Imperial, Label = Loc.T("settings.unitsImperial") },
    ];

    public static string Normalize(string? unitSystem)
    {
        // Null, blank and unrecognized input all fall back to metric, so the result is only ever
        // one of the two tokens.
        if (string.IsNullOrWhiteSpace(unitSystem))
        {
            return Metric;
        }

        var normalized = unitSystem.Trim().ToLowerInvariant();
        // " US " trims and lowercases to "us", which maps to imperial.
        return normalized is Imperial or "imp" or "us" or "usa" or "en-us"
            ? Imperial
            : Metric;
    }

    public static bool AreSame(string? a, string? b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
}
