/*
 * Carries one preflight report for an attempt as an immutable record with JSON names fixed by
 * attributes, and every member is required. Entry results and the QPC window bind to typed
 * records, while observation coverage stays a raw JsonElement, so its structure passes through
 * without a fixed type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record ChallengePreflightReportDto
{
    [JsonPropertyName("reportId")]
    public required Guid ReportId { get; init; }

    [JsonPropertyName("attemptId")]
    public required Guid AttemptId { get; init; }

    [JsonPropertyName("nonce")]
    public required string Nonce { get; init; }

    [JsonPropertyName("manifestId")]
    public required Guid ManifestId { get; init; }

    [JsonPropertyName("manifestDigest")]
    public required string ManifestDigest { get; init; }

    [JsonPropertyName("scannerVersion")]
    public required string ScannerVersion { get; init; }

    [JsonPropertyName("capabilityProfileId")]
    public required Guid CapabilityProfileId { get; init; }

    [JsonPropertyName("phase")]
    public required string Phase { get; init; }

    [JsonPropertyName("sourceEpochId")]
    public required Guid SourceEpochId { get; init; }

    /// <summary>
    /// The record does not check that the first sequence is at or below the last; both are stored
    /// as given.
    /// </summary>
    [JsonPropertyName("firstSequence")]
    public required long FirstSequence { get; init; }

    [JsonPropertyName("lastSequence")]
    public required long LastSequence { get; init; }

    [JsonPropertyName("qpcWindow")]
    public required PreflightQpcWindowDto QpcWindow { get; init; }

    [JsonPropertyName("result")]
    public required string Result { get; init; }

    /// <summary>
    /// The init accessor stores the list reference it is given, so the caller's list is not copied.
    /// </summary>
    [JsonPropertyName("entryResults")]
    public required IReadOnlyList<IntegrityReportEntryResultDto> EntryResults { get; init; }

    [JsonPropertyName("observationCoverage")]
    public required JsonElement ObservationCoverage { get; init; }

    /// <summary>
    /// Stored as supplied; nothing here computes the digest or checks it against the other fields.
    /// </summary>
    [JsonPropertyName("reportDigest")]
    public required string ReportDigest { get; init; }
}
