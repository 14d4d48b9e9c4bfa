/*
 * JSON-mapped records for social data: a pilot profile with required id and nickname and optional
 * avatar and country, plus flags telling which friend actions are available. Property names follow
 * the camelCase keys given in the attributes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Social;

public sealed record SocialPilotModel
{
    [JsonPropertyName("pilotId")]
    public required Guid PilotId { get; init; }

    [JsonPropertyName("nickname")]
    public required string Nickname { get; init; }

    [JsonPropertyName("avatarUrl")]
    public string? AvatarUrl { get; init; }

    [JsonPropertyName("country")]
    public string? Country { get; init; }
}

/// <summary>
/// A flag missing from the JSON stays false, so that action is treated as unavailable.
/// </summary>
public sealed record SocialRelationshipCapabilities
{
    [JsonPropertyName("canSendFriendRequest")]
    public bool CanSendFriendRequest { get; init; }

    [JsonPropertyName("canCancelFriendRequest")]
    public bool CanCancelFriendRequest { get; init; }

    [JsonPropertyName("canAcceptFriendRequest")]
    public bool CanAcceptFriendRequest { get; init; }

    [JsonPropertyName("canRejectFriendRequest")]
    public bool CanRejectFriendRequest { get; init; }

    [JsonPropertyName("canRemoveFriend")]
    public bool CanRemoveFriend { get; init; }
}
