using System.Globalization;

namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Which Custom Shaders Patch versions and builds a capture or a competition profile accepts.
/// A profile entry is either an exact value or a minimum written with a trailing '+' ("0.2.11+").
/// </summary>
public static class CspVersionPolicy
{
    /// <summary>The oldest CSP version whose Lua API the capture app needs.</summary>
    public const string Minimum = "0.2.11";

    /// <summary>The numeric "major.minor.patch" of a CSP version ("v0.2.11-preview1" gives "0.2.11"), or null.</summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        if (text.StartsWith('v') || text.StartsWith('V')) text = text[1..];
        var end = text.IndexOfAny(['-', '+', ' ']);
        if (end >= 0) text = text[..end];
        if (!Version.TryParse(text, out var version)) return null;
        return string.Create(CultureInfo.InvariantCulture,
            $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}");
    }

    public static bool MeetsMinimum(string? version) => AtLeast(version, Minimum);

    /// <summary>The minimum an entry names ("0.2.11+" gives "0.2.11"), or null for an exact entry.</summary>
    public static string? MinimumOfEntry(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry)) return null;
        var text = entry.Trim();
        return text.Length > 1 && text.EndsWith('+') ? Normalize(text[..^1]) : null;
    }

    public static bool ProfileAcceptsVersion(IEnumerable<string>? accepted, string? version)
    {
        if (accepted is null || string.IsNullOrWhiteSpace(version)) return false;
        var raw = version.Trim();
        foreach (var entry in accepted)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            if (MinimumOfEntry(entry) is { } minimum ? AtLeast(raw, minimum) : string.Equals(entry.Trim(), raw, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public static bool ProfileAcceptsBuild(IEnumerable<string>? accepted, string? build)
    {
        if (accepted is null || !long.TryParse(build?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var observed))
            return false;
        foreach (var entry in accepted)
        {
            var text = entry?.Trim() ?? string.Empty;
            var minimum = text.EndsWith('+');
            if (long.TryParse(minimum ? text[..^1] : text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                && (minimum ? observed >= value : observed == value))
                return true;
        }
        return false;
    }

    private static bool AtLeast(string? version, string minimum) =>
        Normalize(version) is { } normalized && Normalize(minimum) is { } floor
        && Version.Parse(normalized) >= Version.Parse(floor);
}
