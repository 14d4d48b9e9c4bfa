/*
 * Defines JSON-mapped records for one pilot's relationship state and one publication's reshare
 * state. Both pair a state string with long generation and version counters, which stay zero when
 * the payload omits them.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Social;

public sealed record SocialRelationshipModel
{
    /// <summary>
    /// PilotId and State are required, so a payload missing either fails to deserialize, while the
    /// nullable request fields stay null when absent.
    /// </summary>
    [JsonPropertyName("pilotId")]
    public required Guid PilotId { get; init; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; init; }

    [JsonPropertyName("avatarUrl")]
    public string? AvatarUrl { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("requestId")]
    public Guid? RequestId { get; init; }

    [JsonPropertyName("requestedAtUtc")]
    public DateTimeOffset? RequestedAtUtc { get; init; }

    [JsonPropertyName("acceptedAtUtc")]
    public DateTimeOffset? AcceptedAtUtc { get; init; }

    [JsonPropertyName("friendshipGeneration")]
    public long FriendshipGeneration { get; init; }

    [JsonPropertyName("version")]
    public long Version { get; init; }

    /// <summary>
    /// Starts as a new instance, so a missing capabilities key still leaves a non-null object.
    /// </summary>
    [JsonPropertyName("capabilities")]
    public SocialRelationshipCapabilities Capabilities { get; init; } = new();
}

public sealed record SocialReshareDto
{
    [JsonPropertyName("publicationId")]
    public required Guid PublicationId { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("sharingGeneration")]
    public long SharingGeneration { get; init; }

    [JsonPropertyName("version")]
    public long Version { get; init; }
}
