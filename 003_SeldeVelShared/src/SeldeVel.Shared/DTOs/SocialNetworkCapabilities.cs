/*
 * Holds a lap identifier, made of a session id, a sequence index and a lap number, and a set of
 * seven friend and block permission flags. Both are records, so instances compare by value. Each
 * flag is required, so object initializers must set all seven, and each has an explicit camelCase
 * JSON name.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record SocialSessionLap(Guid SessionId, int SequenceIndex, int LapNumber);

public sealed record RelationshipCapabilitiesDto
{
    [JsonPropertyName("canSendFriendRequest")]
    public required bool CanSendFriendRequest { get; init; }

    [JsonPropertyName("canCancelFriendRequest")]
    public required bool CanCancelFriendRequest { get; init; }

    [JsonPropertyName("canAcceptFriendRequest")]
    public required bool CanAcceptFriendRequest { get; init; }

    [JsonPropertyName("canRejectFriendRequest")]
    public required bool CanRejectFriendRequest { get; init; }

    [JsonPropertyName("canRemoveFriend")]
    public required bool CanRemoveFriend { get; init; }

    [JsonPropertyName("canBlock")]
    public required bool CanBlock { get; init; }

    [JsonPropertyName("canUnblock")]
    public required bool CanUnblock { get; init; }
}
