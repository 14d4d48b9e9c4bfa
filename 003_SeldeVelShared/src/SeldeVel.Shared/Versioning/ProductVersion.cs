namespace SeldeVel.Shared.Versioning;

/// <summary>
/// Product version <c>major.minor[.build[.revision]][-prerelease]</c>. Missing numeric parts count as zero, so
/// <c>1.2</c> equals <c>1.2.0</c>; the pre-release label is compared ordinally.
/// </summary>
public readonly record struct ProductVersion(Version Number, string PreRelease)
{
    public static bool TryParse(string? text, out ProductVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var dash = text.IndexOf('-');
        var core = dash < 0 ? text : text[..dash];
        var preRelease = dash < 0 ? string.Empty : text[(dash + 1)..];
        if (!Version.TryParse(core, out var parsed) || dash >= 0 && preRelease.Length == 0) return false;
        version = new ProductVersion(
            new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0)),
            preRelease);
        return true;
    }

    public override string ToString() => PreRelease.Length == 0 ? Number.ToString() : $"{Number}-{PreRelease}";
}
