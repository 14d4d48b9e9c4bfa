/*
 * Scans a game content directory against a manifest and, only on a pass, builds a preflight bundle
 * from the per-entry results, a timing window around the scan, a random source epoch id and a
 * digested summary. A later BuildReport call combines that bundle with an attempt authorization
 * into a report with its own digest, reusing the bundle's epoch id, window, entries and coverage
 * unchanged. Both digests come from CommandDigest, a SHA-256 over a JSON object of string fields
 * written in argument order. Structured values first pass through CanonicalJson, which yields
 * compact, key-sorted, integer-only JSON.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Challenges;

public static class ChallengePreflightPayloadBuilder
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters literal in canonical
    /// strings, so the canonical text, and thus every digest over it, depends on this encoder
    /// choice.
    /// </summary>
    private static readonly JsonSerializerOptions JsonStringOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Goes into both the summary digest and the report digest, so changing this text changes every
    /// digest produced.
    /// </summary>
    public const string ScannerVersion = "seldevel-content-integrity-v1";

    public static async Task<(ContentIntegrityScanResult Scan, ChallengePreflightBundle? Payload)> ScanAsync(
        string acRootDirectory,
        ChallengeDto challenge,
        ChallengeRuleVersionDto rule,
        ContentManifestDto manifest,
        long participantGeneration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(manifest);
        // Raw Stopwatch ticks bracketing only the scan call. They are not converted to time units.
        var firstQpcTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        var scan = await ContentIntegrityScanner.ScanAsync(acRootDirectory, manifest, cancellationToken).ConfigureAwait(false);
        var lastQpcTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        // Any non-Pass result returns a null payload, so callers must check Payload before calling
        // BuildReport, which throws on a null bundle.
        if (scan.Result != ContentIntegrityState.Pass)
        {
            return (scan, null);
        }

        // Every entry is stamped PASS because only a passing scan reaches this point. The scan's
        // entry order is kept, and canonicalization does not sort arrays, so that order affects
        // the digest.
        var entries = scan.EntryResults.Select(item => new IntegrityReportEntryResultDto
        {
            RelativePath = item.RelativePath,
            Result = "PASS",
            Code = item.Code,
            ObservedSha256 = item.ObservedSha256,
            ObservedSizeBytes = item.ObservedSizeBytes,
        }).ToArray();
        // Ticks are stored as invariant strings, for example 123456789 becomes "123456789", so the
        // canonical form holds no numbers for these two values.
        var qpcWindow = new PreflightQpcWindowDto
        {
            FirstQpcTicks = firstQpcTicks.ToString(CultureInfo.InvariantCulture),
            LastQpcTicks = lastQpcTicks.ToString(CultureInfo.InvariantCulture),
        };
        var sourceEpochId = Guid.NewGuid();
        var entryCanonical = CanonicalJson(entries);
        // The canonical entry JSON is embedded as one string value under "entryResults". The
        // writer escapes its quotes, and the hash covers that object.
        var entryDigest = CommandDigest(("entryResults", entryCanonical));
        var summaryId = Guid.NewGuid();
        var windowCanonical = CanonicalJson(qpcWindow);
        // CommandDigest hashes the fields in the order given, so reordering or renaming any pair
        // here changes the summary digest even when the values are the same.
        var summaryDigest = CommandDigest(
            ("summaryId", summaryId.ToString("D")),
            ("challengeId", challenge.Id.ToString("D")),
            ("challengeRevision", challenge.RowVersion.ToString(CultureInfo.InvariantCulture)),
            ("participantGeneration", participantGeneration.ToString(CultureInfo.InvariantCulture)),
            ("manifestId", manifest.ManifestId.ToString("D")),
            ("manifestDigest", manifest.ManifestDigest),
            ("capabilityProfileId", manifest.CapabilityProfileId.ToString("D")),
            ("scannerVersion", ScannerVersion),
            ("result", "PASS"),
            ("entryResultsDigest", entryDigest),
            ("scanQpcWindow", windowCanonical),
            ("sourceEpochId", sourceEpochId.ToString("D")));
        var summary = new ChallengePreflightSummaryDto
        {
            SummaryId = summaryId,
            ChallengeId = challenge.Id,
            ChallengeRevision = challenge.RowVersion,
            ParticipantGeneration = participantGeneration,
            ManifestId = manifest.ManifestId,
            ManifestDigest = manifest.ManifestDigest,
            CapabilityProfileId = manifest.CapabilityProfileId,
            ScannerVersion = ScannerVersion,
            Result = "PASS",
            EntryResultsDigest = entryDigest,
            ScanQpcWindow = qpcWindow,
            SourceEpochId = sourceEpochId,
            SummaryDigest = summaryDigest,
        };
        // Serialized with default options into a JsonElement. BuildReport canonicalizes it later,
        // so a Revision that serializes as a non-integer number makes that call throw
        // InvalidDataException.
        var observationCoverage = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["declaredManifestEvaluated"] = true,
            ["manifestRevision"] = manifest.Revision,
        });
        // A fresh ClientRequestId is made on every call, so repeated scans never share a request
        // id.
        return (scan, new ChallengePreflightBundle(
            new ChallengeAttemptRequestDto
            {
                ChallengeRuleVersionId = rule.Id,
                ManifestId = manifest.ManifestId,
                ClientRequestId = Guid.NewGuid(),
                PreflightSummary = summary,
            },
            entries,
            sourceEpochId,
            qpcWindow,
            observationCoverage));
    }

    /// <summary>
    /// Manifest id, digest and capability profile are taken from the authorization rather than the
    /// bundle. Phase is fixed to PREFLIGHT and both sequence numbers to 0.
    /// </summary>
    public static ChallengePreflightReportDto BuildReport(ChallengePreflightBundle bundle, AttemptAuthorizationDto authorization)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(authorization);
        // A new report id on each call means two reports built from the same bundle and
        // authorization still get different digests.
        var reportId = Guid.NewGuid();
        var qpcWindow = CanonicalJson(bundle.QpcWindow);
        var entryResults = CanonicalJson(bundle.EntryResults);
        var observation = CanonicalJson(bundle.ObservationCoverage);
        // The window, entries and coverage are hashed in canonical form, while the returned report
        // carries the original objects.
        var digest = CommandDigest(
            ("reportId", reportId.ToString("D")),
            ("attemptId", authorization.AttemptId.ToString("D")),
            ("nonce", authorization.Nonce),
            ("manifestId", authorization.ManifestId.ToString("D")),
            ("manifestDigest", authorization.ManifestDigest),
            ("scannerVersion", ScannerVersion),
            ("capabilityProfileId", authorization.CapabilityProfileId.ToString("D")),
            ("phase", "PREFLIGHT"),
            ("sourceEpochId", bundle.SourceEpochId.ToString("D")),
            ("firstSequence", "0"),
            ("lastSequence", "0"),
            ("qpcWindow", qpcWindow),
            ("result", "PASS"),
            ("entryResults", entryResults),
            ("observationCoverage", observation));
        return new ChallengePreflightReportDto
        {
            ReportId = reportId,
            AttemptId = authorization.AttemptId,
            Nonce = authorization.Nonce,
            ManifestId = authorization.ManifestId,
            ManifestDigest = authorization.ManifestDigest,
            ScannerVersion = ScannerVersion,
            CapabilityProfileId = authorization.CapabilityProfileId,
            Phase = "PREFLIGHT",
            SourceEpochId = bundle.SourceEpochId,
            FirstSequence = 0,
            LastSequence = 0,
            QpcWindow = bundle.QpcWindow,
            Result = "PASS",
            EntryResults = bundle.EntryResults,
            ObservationCoverage = bundle.ObservationCoverage,
            ReportDigest = digest,
        };
    }

    /// <summary>
    /// Serializes with null-valued properties left out, then reparses and rewrites the result
    /// through AppendCanonical. For example, {"b":1,"a":"x"} becomes {"a":"x","b":1} with no
    /// whitespace. Property names follow the default serializer naming unless attributes on the
    /// type set them.
    /// </summary>
    internal static string CanonicalJson<T>(T value)
    {
        var json = JsonSerializer.Serialize(value, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        using var document = JsonDocument.Parse(json);
        var builder = new StringBuilder();
        AppendCanonical(document.RootElement, builder);
        return builder.ToString();
    }

    /// <summary>
    /// Writes one JSON object whose values are all strings, in argument order, then returns the
    /// SHA-256 as 64 lowercase hex characters. With no fields, it hashes the two bytes "{}".
    /// </summary>
    internal static string CommandDigest(params (string Name, string Value)[] fields)
    {
        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes it, before stream.ToArray runs.
        // Without this, buffered bytes would be missing from the hash.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            writer.WriteStartObject();
            foreach (var (name, value) in fields)
            {
                writer.WriteString(name, value);
            }

            writer.WriteEndObject();
        }

        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    private static void AppendCanonical(JsonElement value, StringBuilder builder)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                builder.Append('{');
                var first = true;
                // The ordinal sort compares UTF-16 code units, so "B" comes before "a", and the
                // order does not depend on culture.
                foreach (var property in value.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    if (!first)
                    {
                        builder.Append(',');
                    }

                    first = false;
                    // Names are encoded through the same relaxed serializer as string values, so
                    // quoting and escaping match on both sides of the colon.
                    builder.Append(JsonSerializer.Serialize(property.Name, JsonStringOptions)).Append(':');
                    AppendCanonical(property.Value, builder);
                }

                builder.Append('}');
                break;
            case JsonValueKind.Array:
                builder.Append('[');
                var arrayFirst = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!arrayFirst)
                    {
                        builder.Append(',');
                    }

                    arrayFirst = false;
                    AppendCanonical(item, builder);
                }

                builder.Append(']');
                break;
            case JsonValueKind.String:
                builder.Append(JsonSerializer.Serialize(value.GetString(), JsonStringOptions));
                break;
            case JsonValueKind.Number:
                // Only values that fit in a long are accepted. Inputs such as 1.5, 1.0 or a number
                // beyond long range fail here, which keeps the number text stable across
                // serializers.
                if (!value.TryGetInt64(out var number))
                {
                    throw new InvalidDataException("Canonical preflight JSON only permits integers.");
                }

                builder.Append(number.ToString(CultureInfo.InvariantCulture));
                break;
            case JsonValueKind.True:
                builder.Append("true");
                break;
            case JsonValueKind.False:
                builder.Append("false");
                break;
            case JsonValueKind.Null:
                builder.Append("null");
                break;
            default:
                // Reached only for an undefined value kind, since a parsed document yields none of
                // the kinds that are not handled above.
                throw new InvalidDataException("Unsupported canonical preflight JSON value.");
        }
    }
}
