/*
 * Defines two immutable JSON message shapes: evidence for one captured lap, and a server time
 * anchor tied to an attempt. Every property is required and init-only with an explicit camelCase
 * wire name, so object initializers must set each member and System.Text.Json rejects a payload
 * missing any of them. Several members stay as raw JsonElement values, leaving their inner
 * structure to whoever reads them.
 */
namespace SeldeVel.Shared.DTOs;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// A with-expression copy is shallow, so the copy shares the same list instances and JsonElement
/// values as the original.
/// </summary>
public sealed record LapEvidenceDto
{
    [JsonPropertyName("attemptId")] public required Guid AttemptId { get; init; }
    [JsonPropertyName("segmentId")] public required Guid SegmentId { get; init; }
    [JsonPropertyName("lapId")] public required Guid LapId { get; init; }
    [JsonPropertyName("captureSequence")] public required long CaptureSequence { get; init; }
    /// <summary>
    /// Record equality compares list properties by reference, so two records holding equal IDs in
    /// separate lists are not equal.
    /// </summary>
    [JsonPropertyName("sourceEpochIds")] public required IReadOnlyList<Guid> SourceEpochIds { get; init; }
    [JsonPropertyName("carId")] public required string CarId { get; init; }
    [JsonPropertyName("trackId")] public required string TrackId { get; init; }
    [JsonPropertyName("layoutId")] public required string LayoutId { get; init; }
    [JsonPropertyName("providerLapCount")] public required int ProviderLapCount { get; init; }
    [JsonPropertyName("officialLapTimeMs")] public required long OfficialLapTimeMs { get; init; }
    /// <summary>
    /// A JsonElement depends on its owning JsonDocument; if one is set by hand from a document that
    /// is later disposed, use Clone() first or later reads throw.
    /// </summary>
    [JsonPropertyName("openEvidence")] public required JsonElement OpenEvidence { get; init; }
    [JsonPropertyName("closeEvidence")] public required JsonElement CloseEvidence { get; init; }
    [JsonPropertyName("rawValidity")] public required JsonElement RawValidity { get; init; }
    [JsonPropertyName("conditionEvidence")] public required JsonElement ConditionEvidence { get; init; }
    [JsonPropertyName("setupEvidence")] public required SetupEvidenceDto SetupEvidence { get; init; }
    [JsonPropertyName("coverage")] public required JsonElement Coverage { get; init; }
    [JsonPropertyName("timeEvidence")] public required LapTimeEvidenceDto TimeEvidence { get; init; }
    [JsonPropertyName("integrityReportIds")] public required IReadOnlyList<Guid> IntegrityReportIds { get; init; }
    [JsonPropertyName("artifactDigest")] public required string ArtifactDigest { get; init; }
    [JsonPropertyName("capabilityProfileId")] public required Guid CapabilityProfileId { get; init; }
}

public sealed record ServiceTimeAnchorDto
{
    [JsonPropertyName("anchorId")] public required Guid AnchorId { get; init; }
    [JsonPropertyName("attemptId")] public required Guid AttemptId { get; init; }
    [JsonPropertyName("nonce")] public required string Nonce { get; init; }
    /// <summary>
    /// DateTimeOffset keeps whatever offset it was given, and the serializer writes that offset as
    /// is; nothing here converts it to UTC.
    /// </summary>
    [JsonPropertyName("serverReceivedAtUtc")] public required DateTimeOffset ServerReceivedAtUtc { get; init; }
    [JsonPropertyName("serverSentAtUtc")] public required DateTimeOffset ServerSentAtUtc { get; init; }
    [JsonPropertyName("challengeRevision")] public required int ChallengeRevision { get; init; }
    [JsonPropertyName("closesAtUtc")] public required DateTimeOffset ClosesAtUtc { get; init; }
    [JsonPropertyName("clockHealth")] public required JsonElement ClockHealth { get; init; }
}
