/*
 * Defines a profile that describes how an Assetto Corsa setup is reproduced and checks that
 * profile for consistency, plus a request record that carries a raw initial INI, its SHA-256
 * string and the effective initial values. Validate runs its check groups in order and throws
 * ArgumentException at the first one that fails. Section and key pairs are compared
 * case-insensitively by upper-casing them, while property IDs and car IDs are compared ordinally.
 */
namespace SeldeVel.Shared.Challenges;

/// <summary>A fully replayable Assetto Corsa setup.</summary>
public sealed record AcSetupReproductionProfile(
    Guid ProfileId,
    string Revision,
    string CodecVersion,
    bool Qualified,
    IReadOnlyList<string> CarIds,
    IReadOnlyList<AcSetupPropertyMapping> RequiredMappings,
    IReadOnlyList<AcSetupPublicExclusion> PublicCopyExclusions)
{
    public void Validate()
    {
        // Car IDs must be non-blank and ordinally distinct, so "abc" and "ABC" both pass, but
        // "abc" twice fails.
        if (ProfileId == Guid.Empty || string.IsNullOrWhiteSpace(Revision) ||
            string.IsNullOrWhiteSpace(CodecVersion) || CarIds is null || CarIds.Count == 0 ||
            RequiredMappings is null || PublicCopyExclusions is null ||
            CarIds.Any(string.IsNullOrWhiteSpace) ||
            CarIds.Distinct(StringComparer.Ordinal).Count() != CarIds.Count)
        {
            throw new ArgumentException("A complete exact AC setup reproduction profile is required.");
        }
        // With the "ac-full-setup-v1" codec, the mapping list must be empty.
        if (CodecVersion == "ac-full-setup-v1" && RequiredMappings.Count > 0)
        {
            throw new ArgumentException("The full-setup codec preserves every native INI value and cannot override mapped controls.");
        }

        // Upper-casing makes section "Front" with key "camber" clash with "FRONT"/"CAMBER".
        if (RequiredMappings.Any(item => !ValidName(item.PropertyId) ||
            !ValidName(item.IniSection) || !ValidName(item.IniKey)) ||
            RequiredMappings.Select(item => item.PropertyId).Distinct(StringComparer.Ordinal).Count() !=
            RequiredMappings.Count ||
            RequiredMappings.Select(item => (Section: item.IniSection.ToUpperInvariant(), Key: item.IniKey.ToUpperInvariant()))
                .Distinct().Count() != RequiredMappings.Count)
        {
            throw new ArgumentException("AC setup mappings must be unique and use safe identifiers.");
        }

        // A linear mapping needs both Scale and Offset, and DecimalPlaces must fall between 0 and
        // 15 inclusive.
        if (RequiredMappings.Any(item => item.Encoding == AcSetupValueEncoding.LinearNumber &&
            (!item.Scale.HasValue || !item.Offset.HasValue || item.DecimalPlaces is < 0 or > 15)))
        {
            throw new ArgumentException("Only an explicit bounded linear mapping may transform numeric values.");
        }

        if (PublicCopyExclusions.Any(item => !ValidName(item.IniSection) || !ValidName(item.IniKey)) ||
            PublicCopyExclusions.Select(item => (Section: item.IniSection.ToUpperInvariant(), Key: item.IniKey.ToUpperInvariant()))
                .Distinct().Count() != PublicCopyExclusions.Count)
        {
            throw new ArgumentException("Public-copy exclusions must be unique and use safe identifiers.");
        }
        // The mapped pairs are upper-cased the same way as the exclusions, so any overlap is
        // caught whatever the case.
        var mappedKeys = RequiredMappings.Select(item => (Section: item.IniSection.ToUpperInvariant(), Key: item.IniKey.ToUpperInvariant())).ToHashSet();
        if (PublicCopyExclusions.Any(item => mappedKeys.Contains((item.IniSection.ToUpperInvariant(), item.IniKey.ToUpperInvariant()))))
        {
            throw new ArgumentException("A public-copy exclusion cannot remove a property required for reproduction.");
        }
    }

    /// <summary>
    /// Names are limited to 128 characters and may not contain control characters or the INI
    /// delimiters '=', '[' and ']'.
    /// </summary>
    private static bool ValidName(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 128 &&
        !value.Any(character => char.IsControl(character) || character is '\r' or '\n' or '=' or '[' or ']');
}

/// <summary>
/// No validation runs when this record is built.
/// </summary>
public sealed record AcSetupReproductionRequest(string CarId, byte[] RawInitialIni,
    string RawInitialSha256, IReadOnlyDictionary<string, System.Text.Json.JsonElement> EffectiveInitial);
