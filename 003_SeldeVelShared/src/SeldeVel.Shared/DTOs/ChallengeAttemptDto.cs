/*
 * Describes one challenge attempt as an immutable record whose JSON names are fixed by attributes,
 * so renaming a C# property leaves the wire format unchanged. Every member except the end reason,
 * end time and latest submission is required and must be set in the initializer that creates the
 * record.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record ChallengeAttemptDto
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("challengeId")]
    public required Guid ChallengeId { get; init; }

    [JsonPropertyName("challengeRuleVersionId")]
    public required Guid ChallengeRuleVersionId { get; init; }

    [JsonPropertyName("participantId")]
    public required Guid ParticipantId { get; init; }

    [JsonPropertyName("participantGeneration")]
    public required long ParticipantGeneration { get; init; }

    [JsonPropertyName("userId")]
    public required Guid UserId { get; init; }

    [JsonPropertyName("competitiveEpochAtIssue")]
    public required long CompetitiveEpochAtIssue { get; init; }

    [JsonPropertyName("manifestId")]
    public required Guid ManifestId { get; init; }

    [JsonPropertyName("preflightReportVersion")]
    public required int PreflightReportVersion { get; init; }

    [JsonPropertyName("preflightReportDigest")]
    public required string PreflightReportDigest { get; init; }

    [JsonPropertyName("nonceId")]
    public required Guid NonceId { get; init; }

    [JsonPropertyName("issuedAtUtc")]
    public required DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>
    /// Capture and eligibility states are plain strings, so the record itself accepts any value and
    /// leaves checking to its users.
    /// </summary>
    [JsonPropertyName("captureState")]
    public required string CaptureState { get; init; }

    [JsonPropertyName("eligibilityState")]
    public required string EligibilityState { get; init; }

    /// <summary>
    /// This and the next two members are nullable and not required, so an initializer may leave
    /// them out and they then hold null.
    /// </summary>
    [JsonPropertyName("endReason")]
    public string? EndReason { get; init; }

    [JsonPropertyName("endedAtUtc")]
    public DateTimeOffset? EndedAtUtc { get; init; }

    [JsonPropertyName("latestSubmissionId")]
    public Guid? LatestSubmissionId { get; init; }

    /// <summary>
    /// Held only as data here; nothing in the record compares or advances it.
    /// </summary>
    [JsonPropertyName("rowVersion")]
    public required long RowVersion { get; init; }
}
