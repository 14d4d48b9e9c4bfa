/*
 * Defines the JSON shapes for social data: a pilot's public profile with their challenge results,
 * a pilot's social preferences, and the relationship between two users. Each property has an
 * explicit camelCase JSON name, so renaming a C# property does not change the wire format. Two
 * converters serialize the two enum types used here as camelCase strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record PublicPilotDto
{
    [JsonPropertyName("pilotId")]
    public required Guid PilotId { get; init; }

    [JsonPropertyName("nickname")]
    public required string Nickname { get; init; }

    [JsonPropertyName("avatarUrl")]
    public string? AvatarUrl { get; init; }

    [JsonPropertyName("country")]
    public string? Country { get; init; }

    [JsonPropertyName("bio")]
    public string? Bio { get; init; }

    [JsonPropertyName("joinedAt")]
    public required DateTimeOffset JoinedAt { get; init; }

    /// <summary>
    /// Only these three properties are dropped from the output when null. AvatarUrl, Country, Bio
    /// and the nullable relationship fields are still written, as explicit nulls.
    /// </summary>
    [JsonPropertyName("realName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RealName { get; init; }

    [JsonPropertyName("simRigHardware")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimRigHardwareDto? SimRigHardware { get; init; }

    [JsonPropertyName("pcHardware")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PcHardwareDto? PcHardware { get; init; }

    /// <summary>
    /// Required means an object initializer must set this property, but an empty list is allowed.
    /// </summary>
    [JsonPropertyName("challengeResults")]
    public required IReadOnlyList<PublicPilotChallengeResultDto> ChallengeResults { get; init; }

    [JsonPropertyName("relationshipCapabilities")]
    public required RelationshipCapabilitiesDto RelationshipCapabilities { get; init; }
}

public sealed record PublicPilotChallengeResultDto
{
    [JsonPropertyName("challengeId")]
    public required Guid ChallengeId { get; init; }

    [JsonPropertyName("challengeTitle")]
    public required string ChallengeTitle { get; init; }

    [JsonPropertyName("entryVersionId")]
    public required Guid EntryVersionId { get; init; }

    [JsonPropertyName("rank")]
    public required int Rank { get; init; }

    /// <summary>
    /// Lap time in whole milliseconds, so a lap of 1:23.456 is stored as 83456.
    /// </summary>
    [JsonPropertyName("lapTimeMs")]
    public required long LapTimeMs { get; init; }

    [JsonPropertyName("resultState")]
    public required string ResultState { get; init; }
}

/// <summary>
/// The false argument turns off integer values, so a JSON number is rejected on read instead of
/// being cast to an enum member. Members are written by camelCase name.
/// </summary>
public sealed class FriendRequestPreferenceJsonConverter() : JsonStringEnumConverter<FriendRequestPreference>(
    JsonNamingPolicy.CamelCase, false);

public sealed record SocialPreferencesDto
{
    [JsonPropertyName("showRealName")]
    public required bool ShowRealName { get; init; }

    [JsonPropertyName("showSimRig")]
    public required bool ShowSimRig { get; init; }

    [JsonPropertyName("showPc")]
    public required bool ShowPc { get; init; }

    [JsonPropertyName("friendRequests")]
    public required FriendRequestPreference FriendRequests { get; init; }

    [JsonPropertyName("rowVersion")]
    public required long RowVersion { get; init; }
}

public sealed class SocialRelationshipStateJsonConverter() : JsonStringEnumConverter<SocialRelationshipState>(
    JsonNamingPolicy.CamelCase, false);

public sealed record SocialRelationshipDto
{
    /// <summary>
    /// The record does not check that the two IDs differ or are ordered; it only carries the
    /// values.
    /// </summary>
    [JsonPropertyName("userLowId")]
    public required Guid UserLowId { get; init; }

    [JsonPropertyName("userHighId")]
    public required Guid UserHighId { get; init; }

    [JsonPropertyName("state")]
    public required SocialRelationshipState State { get; init; }

    /// <summary>
    /// These four properties have no ignore condition, so they appear as null in the JSON when
    /// unset.
    /// </summary>
    [JsonPropertyName("requestId")]
    public Guid? RequestId { get; init; }

    [JsonPropertyName("requesterId")]
    public Guid? RequesterId { get; init; }

    [JsonPropertyName("requestedAtUtc")]
    public DateTimeOffset? RequestedAtUtc { get; init; }

    [JsonPropertyName("acceptedAtUtc")]
    public DateTimeOffset? AcceptedAtUtc { get; init; }

    [JsonPropertyName("friendshipGeneration")]
    public required long FriendshipGeneration { get; init; }

    [JsonPropertyName("rowVersion")]
    public required long RowVersion { get; init; }
}
