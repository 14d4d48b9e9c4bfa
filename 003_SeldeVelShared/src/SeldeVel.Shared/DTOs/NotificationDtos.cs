/*
 * Carries a user's versioned newsletter and challenge-information opt-ins, and a notification
 * action that points at an entity by type and string id. Wire names are fixed by attributes, and
 * every property is required.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record CommunicationPreferencesDto
{
    [JsonPropertyName("newsletterEnabled")]
    public required bool NewsletterEnabled { get; init; }

    [JsonPropertyName("challengeInformationEnabled")]
    public required bool ChallengeInformationEnabled { get; init; }

    [JsonPropertyName("preferenceVersion")]
    public required long PreferenceVersion { get; init; }
}

public sealed record NotificationActionDto
{
    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("entityType")]
    public required string EntityType { get; init; }

    [JsonPropertyName("entityId")]
    public required string EntityId { get; init; }
}
