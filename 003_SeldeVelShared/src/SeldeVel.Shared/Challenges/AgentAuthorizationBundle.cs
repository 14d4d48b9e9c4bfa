/*
 * Reads an agent authorization bundle from a JSON object and accepts it only when the member set,
 * each field's format, the time ordering, the service origin and a SHA-256 digest over a canonical
 * form all check out. TryParse requires exactly the names in Members, converts each through local
 * helpers that throw on bad input, then compares ComputeDigest of the raw element with the stated
 * authorizationDigest. ComputeDigest serializes the element through Canonical and Quote and hashes
 * the UTF-8 bytes. The exception types caught in TryParse turn bad input into a null result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SeldeVel.Shared.Challenges;

public sealed record AgentAuthorizationBundle
{
    public const string SchemaName = "competitive-agent-authorization-v1";

    public required Guid AuthorizationId { get; init; }
    public required Guid AttemptId { get; init; }
    public required long ParticipantGeneration { get; init; }
    public required Guid ChallengeId { get; init; }
    public required Guid ChallengeRuleVersionId { get; init; }
    public required string RulesDigest { get; init; }
    public required JsonElement Rule { get; init; }
    public required Guid CapabilityProfileId { get; init; }
    public required int CapabilityProfileRevision { get; init; }
    public required string CapabilityProfileDigest { get; init; }
    public required string CapabilityProfileStatus { get; init; }
    public required JsonElement CapabilityProfile { get; init; }
    public required Guid ManifestId { get; init; }
    public required string ManifestDigest { get; init; }
    public required JsonElement Manifest { get; init; }
    public required string Nonce { get; init; }
    public required DateTimeOffset AuthorizedAtUtc { get; init; }
    public required DateTimeOffset ClosesAtUtc { get; init; }
    public required DateTimeOffset ReceiveUntilUtc { get; init; }
    public required string ServiceOrigin { get; init; }
    public required string AuthorizationDigest { get; init; }

    /// <summary>
    /// The exact top-level names a bundle must carry, in any order; a missing, extra or repeated
    /// name makes TryParse return null.
    /// </summary>
    private static readonly string[] Members =
    [
        "schema", "authorizationId", "attemptId", "participantGeneration", "challengeId",
        "challengeRuleVersionId", "rulesDigest", "rule", "capabilityProfileId",
        "capabilityProfileRevision", "capabilityProfileDigest", "capabilityProfileStatus",
        "capabilityProfile", "manifestId", "manifestDigest", "manifest", "nonce",
        "authorizedAtUtc", "closesAtUtc", "receiveUntilUtc", "serviceOrigin", "authorizationDigest"
    ];

    public static AgentAuthorizationBundle? TryParse(JsonElement value)
    {
        try
        {
            if (value.ValueKind is not JsonValueKind.Object) return null;
            // Names come from raw enumeration so that duplicate keys are counted. With the length
            // equal and each member present exactly once, no other name can appear: 22 names, each
            // found once, is an exact match.
            var names = value.EnumerateObject().Select(item => item.Name).ToArray();
            if (names.Length != Members.Length || !Members.All(member =>
                names.Count(name => name == member) == 1)) return null;
            if (Text("schema") != SchemaName) return null;
            // capabilityProfileRevision is read as a non-negative long and narrowed with a checked
            // cast. A value above int.MaxValue throws OverflowException, which is caught and
            // yields null.
            var parsed = new AgentAuthorizationBundle
            {
                AuthorizationId = Id("authorizationId"), AttemptId = Id("attemptId"),
                ParticipantGeneration = Number("participantGeneration"), ChallengeId = Id("challengeId"),
                ChallengeRuleVersionId = Id("challengeRuleVersionId"), RulesDigest = Digest("rulesDigest"),
                Rule = Object("rule"), CapabilityProfileId = Id("capabilityProfileId"),
                CapabilityProfileRevision = checked((int)Number("capabilityProfileRevision")),
                CapabilityProfileDigest = Digest("capabilityProfileDigest"),
                CapabilityProfileStatus = Text("capabilityProfileStatus"), CapabilityProfile = Object("capabilityProfile"),
                ManifestId = Id("manifestId"), ManifestDigest = Digest("manifestDigest"), Manifest = Object("manifest"),
                Nonce = Text("nonce"), AuthorizedAtUtc = Instant("authorizedAtUtc"),
                ClosesAtUtc = Instant("closesAtUtc"), ReceiveUntilUtc = Instant("receiveUntilUtc"),
                ServiceOrigin = Text("serviceOrigin"), AuthorizationDigest = Digest("authorizationDigest")
            };
            // The nonce must not be blank, and the times must satisfy authorized < closes <=
            // receiveUntil. With authorized 10:00 and closes 11:00, a receiveUntil of 11:00 passes
            // and 10:59 fails. The origin must already be in normalized form, because
            // TryNormalize's output has to equal the input exactly.
            if (string.IsNullOrWhiteSpace(parsed.Nonce) || parsed.ReceiveUntilUtc < parsed.ClosesAtUtc
                || parsed.ClosesAtUtc <= parsed.AuthorizedAtUtc
                || !SeldeVel.Shared.LocalApp.ApiServiceOrigin.TryNormalize(parsed.ServiceOrigin, out var origin)
                || origin != parsed.ServiceOrigin) return null;
            // The digest is taken over the raw element rather than the parsed record, so nested
            // rule, profile and manifest content feeds into it exactly as received.
            return string.Equals(ComputeDigest(value), parsed.AuthorizationDigest, StringComparison.Ordinal)
                ? parsed : null;
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException
            or KeyNotFoundException or OverflowException) { return null; }

        string Text(string name) => value.GetProperty(name).ValueKind is JsonValueKind.String
            ? value.GetProperty(name).GetString()! : throw new FormatException(name);
        // Rejects Guid.Empty as well as text that does not parse as a GUID.
        Guid Id(string name) => Guid.TryParse(Text(name), out var parsed) && parsed != Guid.Empty
            ? parsed : throw new FormatException(name);
        long Number(string name)
        {
            // Accepts only JSON numbers that fit a non-negative Int64; fractions and negatives
            // throw FormatException.
            return value.GetProperty(name).ValueKind is JsonValueKind.Number
                && value.GetProperty(name).TryGetInt64(out var parsed) && parsed >= 0
                ? parsed : throw new FormatException(name);
        }
        // Text without an offset is taken as UTC, and every result is shifted to offset zero.
        DateTimeOffset Instant(string name) => DateTimeOffset.TryParse(Text(name),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed) ? parsed : throw new FormatException(name);
        // Clone detaches the element so the record can outlive the document that value belongs to.
        JsonElement Object(string name) => value.GetProperty(name).ValueKind is JsonValueKind.Object
            ? value.GetProperty(name).Clone() : throw new FormatException(name);
        string Digest(string name)
        {
            var digest = Text(name);
            // Requires exactly 64 lowercase hex characters, the same form ComputeDigest produces,
            // so the ordinal comparison cannot fail on case alone.
            return digest is { Length: 64 } && digest.All(character => character is (>= '0' and <= '9')
                or (>= 'a' and <= 'f')) ? digest : throw new FormatException(name);
        }
    }

    public static string ComputeDigest(JsonElement bundle)
    {
        var text = new StringBuilder();
        // skipDigest applies only at the top level; recursive calls pass false, so a nested
        // authorizationDigest key is still hashed.
        Canonical(bundle, text, skipDigest: true);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }

    private static void Canonical(JsonElement value, StringBuilder text, bool skipDigest = false)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                text.Append('{');
                var first = true;
                // Ordinal ordering of keys makes the output independent of the member order in the
                // source JSON.
                foreach (var property in value.EnumerateObject().Where(item => !skipDigest
                    || item.Name != "authorizationDigest").OrderBy(item => item.Name,
                    StringComparer.Ordinal))
                {
                    if (!first) text.Append(',');
                    first = false;
                    Quote(property.Name, text);
                    text.Append(':');
                    Canonical(property.Value, text, skipDigest: false);
                }
                text.Append('}');
                break;
            case JsonValueKind.Array:
                text.Append('[');
                var firstItem = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!firstItem) text.Append(',');
                    firstItem = false;
                    Canonical(item, text, skipDigest: false);
                }
                text.Append(']');
                break;
            case JsonValueKind.String:
                Quote(value.GetString()!, text);
                break;
            case JsonValueKind.True: text.Append("true"); break;
            case JsonValueKind.False: text.Append("false"); break;
            case JsonValueKind.Null: text.Append("null"); break;
            case JsonValueKind.Number:
                // Only integers within plus or minus 2^53−1, the range doubles hold exactly, are
                // allowed; a value such as 1.5 throws FormatException.
                if (!value.TryGetInt64(out var integer) || Math.Abs(integer) > 9007199254740991L)
                    throw new FormatException("number");
                // Writes the parsed value rather than the source text, so -0 is written as 0.
                text.Append(integer.ToString(CultureInfo.InvariantCulture));
                break;
            // Any other value kind cannot be canonicalized and aborts the digest.
            default: throw new FormatException("value");
        }
    }

    private static void Quote(string value, StringBuilder text)
    {
        text.Append('"');
        foreach (var character in value)
            text.Append(character switch
            {
                '"' => "\\\"", '\\' => "\\\\", '\b' => "\\b", '\f' => "\\f", '\n' => "\\n",
                '\r' => "\\r", '\t' => "\\t", < ' ' => "\\u" + ((int)character).ToString("x4",
                    CultureInfo.InvariantCulture), _ => character.ToString()
            });
        text.Append('"');
    }
}
