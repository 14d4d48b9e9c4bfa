/*
 * Carries one version of a challenge's rules as an immutable JSON shape: fixed identities for
 * simulator, car, track and layout, the content manifest, accepted profile IDs, and four policy
 * blocks kept as raw JSON. Every property has an explicit camelCase wire name. Required members
 * must be set when the record is built or present when it is deserialized.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record ChallengeRuleVersionDto
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("challengeId")]
    public required Guid ChallengeId { get; init; }

    [JsonPropertyName("version")]
    public required int Version { get; init; }

    [JsonPropertyName("simulatorId")]
    public required string SimulatorId { get; init; }

    [JsonPropertyName("carIdentity")]
    public required string CarIdentity { get; init; }

    [JsonPropertyName("trackIdentity")]
    public required string TrackIdentity { get; init; }

    [JsonPropertyName("layoutIdentity")]
    public required string LayoutIdentity { get; init; }

    /// <summary>
    /// This revision ID, the two that follow it and the content selection are left out of written
    /// JSON when null, rather than written as null.
    /// </summary>
    [JsonPropertyName("carItemRevisionId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? CarItemRevisionId { get; init; }

    [JsonPropertyName("trackItemRevisionId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? TrackItemRevisionId { get; init; }

    [JsonPropertyName("trackLayoutRevisionId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? TrackLayoutRevisionId { get; init; }

    [JsonPropertyName("contentSelection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FrozenCompetitiveContentSelectionDto? ContentSelection { get; init; }

    [JsonPropertyName("contentManifestId")]
    public required Guid ContentManifestId { get; init; }

    [JsonPropertyName("acceptedCspProfiles")]
    public required IReadOnlyList<Guid> AcceptedCspProfiles { get; init; }

    /// <summary>
    /// Each JsonElement keeps its policy as an unparsed JSON subtree, so the policy's inner shape
    /// is not checked by this type.
    /// </summary>
    [JsonPropertyName("conditions")]
    public required JsonElement Conditions { get; init; }

    [JsonPropertyName("aidsPolicy")]
    public required JsonElement AidsPolicy { get; init; }

    [JsonPropertyName("coveragePolicy")]
    public required JsonElement CoveragePolicy { get; init; }

    [JsonPropertyName("setupPolicy")]
    public required JsonElement SetupPolicy { get; init; }

    [JsonPropertyName("ruleDigest")]
    public required string RuleDigest { get; init; }

    [JsonPropertyName("createdAtUtc")]
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// This property has no WhenWritingNull attribute, so an unfrozen version still writes
    /// "frozenAtUtc": null.
    /// </summary>
    [JsonPropertyName("frozenAtUtc")]
    public DateTimeOffset? FrozenAtUtc { get; init; }
}
