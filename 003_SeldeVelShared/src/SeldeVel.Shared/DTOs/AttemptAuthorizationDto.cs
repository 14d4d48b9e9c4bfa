/*
 * Holds one attempt's authorization as an immutable record. Every member is required, so it must
 * be set in an object initializer, and System.Text.Json rejects a payload that lacks any of the
 * fifteen camelCase keys.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record AttemptAuthorizationDto
{
    [JsonPropertyName("attemptId")]
    public required Guid AttemptId { get; init; }

    [JsonPropertyName("challengeId")]
    public required Guid ChallengeId { get; init; }

    [JsonPropertyName("challengeRevision")]
    public required int ChallengeRevision { get; init; }

    [JsonPropertyName("actorId")]
    public required Guid ActorId { get; init; }

    /// <summary>
    /// This is a long rather than an int, so a JSON number outside the 64-bit range, or a
    /// fractional one, fails to deserialize.
    /// </summary>
    [JsonPropertyName("participantGeneration")]
    public required long ParticipantGeneration { get; init; }

    [JsonPropertyName("rulesDigest")]
    public required string RulesDigest { get; init; }

    [JsonPropertyName("manifestId")]
    public required Guid ManifestId { get; init; }

    [JsonPropertyName("manifestDigest")]
    public required string ManifestDigest { get; init; }

    [JsonPropertyName("capabilityProfileId")]
    public required Guid CapabilityProfileId { get; init; }

    [JsonPropertyName("nonce")]
    public required string Nonce { get; init; }

    /// <summary>
    /// System.Text.Json writes and reads these three timestamps as ISO 8601 strings that keep their
    /// offset; nothing here forces a zero offset or any order among them.
    /// </summary>
    [JsonPropertyName("authorizedAtUtc")]
    public required DateTimeOffset AuthorizedAtUtc { get; init; }

    [JsonPropertyName("closesAtUtc")]
    public required DateTimeOffset ClosesAtUtc { get; init; }

    [JsonPropertyName("receiveUntilUtc")]
    public required DateTimeOffset ReceiveUntilUtc { get; init; }

    [JsonPropertyName("anchorId")]
    public required Guid AnchorId { get; init; }

    [JsonPropertyName("tiePolicy")]
    public required string TiePolicy { get; init; }
}
