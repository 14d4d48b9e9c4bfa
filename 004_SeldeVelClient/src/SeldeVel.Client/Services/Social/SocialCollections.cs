/*
 * Declares JSON-mapped records for cursor-paged social listings: pilot, relationship and
 * blocked-pilot pages each pair an Items list with an optional NextCursor string, and
 * BlockStateModel carries one state string. JSON keys come from the JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Social;

public sealed record SocialPilotPage
{
    /// <summary>
    /// Defaults to an empty array, so a payload without "items" yields an empty list instead of
    /// null.
    /// </summary>
    [JsonPropertyName("items")]
    public IReadOnlyList<SocialPilotModel> Items { get; init; } = Array.Empty<SocialPilotModel>();

    [JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }
}

public sealed record SocialRelationshipPage
{
    [JsonPropertyName("items")]
    public IReadOnlyList<SocialRelationshipModel> Items { get; init; } = Array.Empty<SocialRelationshipModel>();

    [JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }
}

public sealed record BlockedPilotModel
{
    /// <summary>
    /// Required, so System.Text.Json deserialization fails when pilotId or nickname is absent.
    /// </summary>
    [JsonPropertyName("pilotId")]
    public required Guid PilotId { get; init; }

    [JsonPropertyName("nickname")]
    public required string Nickname { get; init; }

    [JsonPropertyName("avatarUrl")]
    public string? AvatarUrl { get; init; }

    [JsonPropertyName("createdAtUtc")]
    public DateTimeOffset CreatedAtUtc { get; init; }
}

public sealed record BlockedPilotPage
{
    [JsonPropertyName("items")]
    public IReadOnlyList<BlockedPilotModel> Items { get; init; } = Array.Empty<BlockedPilotModel>();

    [JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }
}

public sealed record BlockStateModel([property: JsonPropertyName("state")] string State);
