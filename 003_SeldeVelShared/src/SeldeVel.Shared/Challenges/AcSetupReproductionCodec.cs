/*
 * Checks a raw native setup INI against its claimed SHA-256 digest, strict UTF-8 decoding and
 * unique keys, then writes the profile's required property values into the parsed sections. It
 * serializes and re-parses the result to test the round trip. Every early exit goes through
 * Result, which keeps the raw bytes and digest but leaves the public-copy fields null and both
 * flags false. On success it clones the re-parsed snapshot, drops the profile's public exclusions
 * and serializes a public copy. The profile is validated in the constructor and only read
 * afterwards.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Challenges;

public sealed class AcSetupReproductionCodec
{
    public const string FullSetupCodecVersion = "ac-full-setup-v1";
    private readonly AcSetupReproductionProfile _profile;
    /// <summary>
    /// With throwOnInvalidBytes set, GetString throws DecoderFallbackException on malformed bytes,
    /// which Reproduce turns into InvalidSource.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public AcSetupReproductionCodec(AcSetupReproductionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();
        _profile = profile;
    }

    public AcSetupReproductionResult Reproduce(AcSetupReproductionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null source becomes an empty array, so it still gets a digest and then fails the
        // zero-length check as InvalidSource.
        var raw = request.RawInitialIni?.ToArray() ?? [];
        var rawDigest = Digest(raw);
        // Every result starts with these two limitation tags, and the first depends on whether the
        // profile uses the full-setup codec version.
        var limitations = new List<string>
        {
            _profile.CodecVersion == FullSetupCodecVersion
                ? "equivalence_covers_all_native_ini_values"
                : "equivalence_is_limited_to_profile_mappings",
            "runtime_application_is_not_proven_by_serialization"
        };

        if (!_profile.Qualified)
            return Result(AcSetupReproductionStatus.ProfileNotQualified, request.CarId, raw, rawDigest, limitations);
        if (!_profile.CarIds.Contains(request.CarId, StringComparer.Ordinal))
            return Result(AcSetupReproductionStatus.UnsupportedCar, request.CarId, raw, rawDigest, limitations);
        // The declared digest must be exactly 64 hex characters but is compared
        // case-insensitively, so an uppercase digest of the same bytes is accepted.
        if (raw.Length == 0 || request.EffectiveInitial is null || !IsSha256(request.RawInitialSha256)
            || !string.Equals(rawDigest, request.RawInitialSha256, StringComparison.OrdinalIgnoreCase))
            return Result(AcSetupReproductionStatus.InvalidSource, request.CarId, raw, rawDigest, limitations);

        string text;
        try { text = StrictUtf8.GetString(raw); }
        catch (DecoderFallbackException) { return Result(AcSetupReproductionStatus.InvalidSource, request.CarId, raw, rawDigest, limitations); }
        // Duplicates are found on the raw text because the parsed sections are dictionaries that
        // hold one value per key, and this gives the rejection its own limitation tag.
        if (HasDuplicateIniKeys(text))
            return Result(AcSetupReproductionStatus.InvalidSource, request.CarId, raw, rawDigest, [.. limitations, "duplicate_ini_property"]);

        SetupSnapshot source;
        // Any exception from the parser is reported as InvalidSource rather than escaping.
        try { source = SeldeVel.Shared.Setups.AssettoCorsaSetupIO.ParseIni(text, "competitive-initial"); }
        catch { return Result(AcSetupReproductionStatus.InvalidSource, request.CarId, raw, rawDigest, limitations); }
        if (source.Sections.Count == 0)
            return Result(AcSetupReproductionStatus.InvalidSource, request.CarId, raw, rawDigest, limitations);
        var represented = new List<string>();
        // Each mapping adds or overwrites its key in the parsed source. The first property that is
        // absent or can't be encoded stops the loop with MissingProperty, which lists only the
        // properties already written.
        foreach (var mapping in _profile.RequiredMappings)
        {
            if (!request.EffectiveInitial.TryGetValue(mapping.PropertyId, out var value) || !TryEncode(mapping, value, out var encoded))
                return Result(AcSetupReproductionStatus.MissingProperty, request.CarId, raw, rawDigest, [.. limitations, "required_property_missing_or_unrepresentable:" + mapping.PropertyId], represented);
            if (!source.Sections.TryGetValue(mapping.IniSection, out var section))
            {
                // New sections use case-insensitive keys, the same comparer that Clone uses.
                section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                source.Sections[mapping.IniSection] = section;
            }
            section[mapping.IniKey] = encoded;
            represented.Add(mapping.PropertyId);
        }

        var mappedIni = StrictUtf8.GetBytes(SeldeVel.Shared.Setups.AssettoCorsaSetupIO.SerializeSections(source));
        // Re-parsing the serialized bytes makes the check see what a reader of those exact bytes
        // would get.
        var reparsed = SeldeVel.Shared.Setups.AssettoCorsaSetupIO.ParseIni(StrictUtf8.GetString(mappedIni), "competitive-roundtrip");
        // For the full-setup codec, every section and key of the modified source must reappear
        // with an ordinally equal value and the same counts. Otherwise, only the mapped keys are
        // re-encoded and compared.
        var equivalent = _profile.CodecVersion == FullSetupCodecVersion
            ? source.Sections.Count == reparsed.Sections.Count && source.Sections.All(section =>
                reparsed.Sections.TryGetValue(section.Key, out var read)
                && section.Value.Count == read.Count
                && section.Value.All(item => read.TryGetValue(item.Key, out var readValue) && readValue == item.Value))
            : _profile.RequiredMappings.All(mapping => request.EffectiveInitial.TryGetValue(mapping.PropertyId, out var value)
                && TryEncode(mapping, value, out var encoded)
                && TryGet(reparsed, mapping.IniSection, mapping.IniKey, out var read)
                && read == encoded);
        if (!equivalent)
            return Result(AcSetupReproductionStatus.RoundtripFailed, request.CarId, raw, rawDigest,
                [.. limitations, "profile_mapping_roundtrip_failed"], represented, mappedIni);

        // The copy uses case-insensitive dictionaries, so exclusion lookups ignore case.
        var publicSetup = Clone(reparsed);
        foreach (var exclusion in _profile.PublicCopyExclusions)
        {
            if (publicSetup.Sections.TryGetValue(exclusion.IniSection, out var section))
            {
                section.Remove(exclusion.IniKey);
                // A section emptied by exclusions is removed so that it is not kept as an empty
                // entry.
                if (section.Count == 0) publicSetup.Sections.Remove(exclusion.IniSection);
            }
        }
        var publicCopy = StrictUtf8.GetBytes(
            (_profile.CodecVersion == FullSetupCodecVersion ? "; SeldeVel public setup; source " + rawDigest + "\n" : string.Empty)
            + SeldeVel.Shared.Setups.AssettoCorsaSetupIO.SerializeSections(publicSetup));
        limitations.Add("public_copy_is_canonicalized_and_may_omit_profile_exclusions");
        // The byte-identical flag compares the public copy with the original raw bytes, and the
        // round-trip flag is set to true only on this path.
        return new AcSetupReproductionResult(AcSetupReproductionStatus.EquivalentForProfile, _profile.ProfileId, _profile.Revision,
            _profile.CodecVersion, request.CarId, raw, rawDigest, "ac-native-ini-utf8-v1", mappedIni, Digest(mappedIni),
            publicCopy, Digest(publicCopy), "canonicalized:" + _profile.CodecVersion + ":" + _profile.Revision,
            raw.AsSpan().SequenceEqual(publicCopy), true, represented.ToArray(), limitations.ToArray());
    }

    /// <summary>
    /// Failure results copy the raw bytes and hash the reproduction only when one exists. The
    /// public-copy fields stay null and both flags are false.
    /// </summary>
    private AcSetupReproductionResult Result(AcSetupReproductionStatus status, string carId, byte[] raw, string digest,
        IEnumerable<string> limitations, IEnumerable<string>? represented = null, byte[]? reproduction = null) =>
        new(status, _profile.ProfileId, _profile.Revision, _profile.CodecVersion, carId,
            raw.ToArray(), digest, "ac-native-ini-utf8-v1", reproduction?.ToArray(), reproduction is null ? null : Digest(reproduction),
            null, null, null, false, false, (represented ?? []).ToArray(), limitations.ToArray());

    /// <summary>
    /// Returns false when the JSON kind doesn't match the mapping's encoding or the value can't be
    /// written exactly. Callers treat that as unrepresentable.
    /// </summary>
    private static bool TryEncode(AcSetupPropertyMapping mapping, JsonElement value, out string result)
    {
        result = string.Empty;
        switch (mapping.Encoding)
        {
            case AcSetupValueEncoding.String:
                if (value.ValueKind != JsonValueKind.String) return false;
                result = value.GetString() ?? string.Empty;
                // A CR or LF in the value would break the line-based INI format, so such strings
                // are rejected.
                return !result.Any(character => character is '\n' or '\r');
            case AcSetupValueEncoding.BooleanZeroOne:
                if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return false;
                result = value.GetBoolean() ? "1" : "0";
                return true;
            case AcSetupValueEncoding.Integer:
                // Only numbers that fit in a 64-bit integer are accepted, written with invariant
                // culture.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number)) return false;
                result = number.ToString(CultureInfo.InvariantCulture);
                return true;
            case AcSetupValueEncoding.LinearNumber:
                // The raw JSON number text is parsed, scaled and offset, then rendered with the
                // mapping's decimal places. A null rendering or an overflow means the value is
                // unrepresentable.
                if (value.ValueKind != JsonValueKind.Number || !FixedDecimal.TryParseNumberText(value.GetRawText(), out var source)) return false;
                string? rendered;
                try
                {
                    rendered = source.Multiply(mapping.Scale!.Value).Add(mapping.Offset!.Value)
                        .TryRenderExact(mapping.DecimalPlaces!.Value);
                }
                catch (OverflowException)
                {
                    return false;
                }
                if (rendered is null) return false;
                result = rendered;
                return true;
            default:
                return false;
        }
    }

    private static bool TryGet(SetupSnapshot snapshot, string section, string key, out string value)
    {
        value = string.Empty;
        return snapshot.Sections.TryGetValue(section, out var values) && values.TryGetValue(key, out value!);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. For example, "[Front]" with "Camber=1"
    /// followed by "[FRONT]" with "camber = 2" both give (FRONT, CAMBER), so the method returns
    /// true.
    /// </summary>
    private static bool HasDuplicateIniKeys(string text)
    {
        var section = string.Empty;
        var seen = new HashSet<(string Section, string Key)>();
        foreach (var trimmedRaw in text.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = trimmedRaw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim().ToUpperInvariant();
                continue;
            }
            var separator = line.IndexOf('=');
            // Lines with no '=', an empty key, or a position before any section header are
            // skipped.
            if (separator <= 0 || section.Length == 0) continue;
            if (!seen.Add((section, line[..separator].Trim().ToUpperInvariant()))) return true;
        }
        return false;
    }

    private static SetupSnapshot Clone(SetupSnapshot source)
    {
        var copy = new SetupSnapshot
        {
            SetupName = source.SetupName, RecordedAt = source.RecordedAt,
            Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        };
        foreach (var section in source.Sections) copy.Sections[section.Key] = new Dictionary<string, string>(section.Value, StringComparer.OrdinalIgnoreCase);
        return copy;
    }

    /// <summary>
    /// Produces lowercase hex, so the digests stored in results are lowercase.
    /// </summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
}
