/*
 * Defines the JSON shapes for asking to start a challenge attempt and for the reply to that
 * request. A ChallengeAttemptRequestDto carries a ChallengePreflightSummaryDto, which nests a
 * PreflightQpcWindowDto, so one request serializes as a three-level object. The acknowledgement
 * returns ids and an opaque authorization element rather than the summary. Every property is
 * required and init-only, so instances are built whole in an object initializer and are not
 * changed afterwards.
 */
namespace SeldeVel.Shared.DTOs;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record PreflightQpcWindowDto
{
    /// <summary>
    /// Both tick values are carried as JSON strings, not numbers; these records neither parse them
    /// nor check that first precedes last.
    /// </summary>
    [JsonPropertyName("firstQpcTicks")]
    public required string FirstQpcTicks { get; init; }

    [JsonPropertyName("lastQpcTicks")]
    public required string LastQpcTicks { get; init; }
}

/// <summary>
/// As records, two summaries are equal when every property matches, and the nested window is
/// compared by value too.
/// </summary>
public sealed record ChallengePreflightSummaryDto
{
    [JsonPropertyName("summaryId")]
    public required Guid SummaryId { get; init; }

    [JsonPropertyName("challengeId")]
    public required Guid ChallengeId { get; init; }

    [JsonPropertyName("challengeRevision")]
    public required long ChallengeRevision { get; init; }

    [JsonPropertyName("participantGeneration")]
    public required long ParticipantGeneration { get; init; }

    [JsonPropertyName("manifestId")]
    public required Guid ManifestId { get; init; }

    [JsonPropertyName("manifestDigest")]
    public required string ManifestDigest { get; init; }

    [JsonPropertyName("capabilityProfileId")]
    public required Guid CapabilityProfileId { get; init; }

    [JsonPropertyName("scannerVersion")]
    public required string ScannerVersion { get; init; }

    [JsonPropertyName("result")]
    public required string Result { get; init; }

    [JsonPropertyName("entryResultsDigest")]
    public required string EntryResultsDigest { get; init; }

    [JsonPropertyName("scanQpcWindow")]
    public required PreflightQpcWindowDto ScanQpcWindow { get; init; }

    [JsonPropertyName("sourceEpochId")]
    public required Guid SourceEpochId { get; init; }

    [JsonPropertyName("summaryDigest")]
    public required string SummaryDigest { get; init; }
}

public sealed record ChallengeAttemptRequestDto
{
    [JsonPropertyName("challengeRuleVersionId")]
    public required Guid ChallengeRuleVersionId { get; init; }

    [JsonPropertyName("manifestId")]
    public required Guid ManifestId { get; init; }

    [JsonPropertyName("clientRequestId")]
    public required Guid ClientRequestId { get; init; }

    /// <summary>
    /// The full preflight summary is embedded in the request body, not referenced by its SummaryId.
    /// </summary>
    [JsonPropertyName("preflightSummary")]
    public required ChallengePreflightSummaryDto PreflightSummary { get; init; }
}

public sealed record ChallengePreflightAcknowledgementDto
{
    [JsonPropertyName("attemptId")]
    public required Guid AttemptId { get; init; }

    [JsonPropertyName("acknowledgement")]
    public required string Acknowledgement { get; init; }

    [JsonPropertyName("reportId")]
    public required Guid ReportId { get; init; }

    /// <summary>
    /// Held as a raw JsonElement, so its inner structure passes through without a typed model.
    /// </summary>
    [JsonPropertyName("agentAuthorization")]
    public required JsonElement AgentAuthorization { get; init; }
}
