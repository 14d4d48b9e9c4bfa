using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

/// <summary>
/// Redacted discovery and verification DTO for one persistent signed competition
/// capability profile.  Raw payloads remain adapter-internal and are not exposed.
/// </summary>
public sealed record CompetitionCapabilityProfileDto
{
    /// <summary>Immutable profile identifier.</summary>
    [JsonPropertyName("profileId")] public required Guid ProfileId { get; init; }
    /// <summary>Immutable profile revision.</summary>
    [JsonPropertyName("revision")] public required int Revision { get; init; }
    /// <summary>Exact digest of the persisted signed profile.</summary>
    [JsonPropertyName("profileDigest")] public required string ProfileDigest { get; init; }
    /// <summary>draft, approved, suspended, or retired.</summary>
    [JsonPropertyName("status")] public required string Status { get; init; }
    /// <summary>AC builds allowed by the approved profile.</summary>
    [JsonPropertyName("acBuilds")] public required IReadOnlyList<string> AcBuilds { get; init; }
    /// <summary>CSP versions allowed by the approved profile.</summary>
    [JsonPropertyName("cspVersions")] public required IReadOnlyList<string> CspVersions { get; init; }
    /// <summary>CSP builds allowed by the approved profile.</summary>
    [JsonPropertyName("cspBuilds")] public required IReadOnlyList<string> CspBuilds { get; init; }
    /// <summary>Exact launcher adapter family.</summary>
    [JsonPropertyName("launcherAdapterId")] public required string LauncherAdapterId { get; init; }
    /// <summary>Exact capture adapter family.</summary>
    [JsonPropertyName("captureAdapterId")] public required string CaptureAdapterId { get; init; }
    /// <summary>Exact validity adapter family.</summary>
    [JsonPropertyName("validityAdapterId")] public required string ValidityAdapterId { get; init; }
    /// <summary>Exact setup codec.</summary>
    [JsonPropertyName("setupCodecId")] public required string SetupCodecId { get; init; }
    /// <summary>Exact clock model.</summary>
    [JsonPropertyName("clockModelId")] public required string ClockModelId { get; init; }
    /// <summary>Approved content-profile identifiers.</summary>
    [JsonPropertyName("contentProfileIds")] public required IReadOnlyList<Guid> ContentProfileIds { get; init; }
    /// <summary>Required adapter channel descriptors.</summary>
    [JsonPropertyName("requiredChannels")] public required IReadOnlyList<JsonElement> RequiredChannels { get; init; }
    /// <summary>Required ordered setup properties.</summary>
    [JsonPropertyName("requiredSetupProperties")] public required IReadOnlyList<JsonElement> RequiredSetupProperties { get; init; }
    /// <summary>Required condition rules.</summary>
    [JsonPropertyName("conditionRules")] public required IReadOnlyList<JsonElement> ConditionRules { get; init; }
    /// <summary>Required observation and identity freshness policy.</summary>
    [JsonPropertyName("observationPolicy")] public required JsonElement ObservationPolicy { get; init; }
    /// <summary>Required protocol service limits.</summary>
    [JsonPropertyName("protocolLimits")] public required JsonElement ProtocolLimits { get; init; }
    /// <summary>Required clock error model.</summary>
    [JsonPropertyName("clockErrorModel")] public required JsonElement ClockErrorModel { get; init; }
    /// <summary>Qualification evidence attached to the profile.</summary>
    [JsonPropertyName("qualificationEvidenceIds")] public required IReadOnlyList<Guid> QualificationEvidenceIds { get; init; }
    /// <summary>Server operator that approved or suspended the profile.</summary>
    [JsonPropertyName("approvedBy")] public Guid? ApprovedBy { get; init; }
    /// <summary>Profile approval or suspension timestamp.</summary>
    [JsonPropertyName("approvedAt")] public DateTimeOffset? ApprovedAt { get; init; }
    /// <summary>Profile revocation or retirement timestamp.</summary>
    [JsonPropertyName("revokedAt")] public DateTimeOffset? RevokedAt { get; init; }
    /// <summary>Redacted revocation reason shown to calibration operators.</summary>
    [JsonPropertyName("revocationReason")] public string? RevocationReason { get; init; }
}
