/*
 * Defines the JSON shapes for a published social item and for a page of such items with a
 * continuation cursor, plus a converter that reads and writes PersonalDeliveryState as camelCase
 * strings. Every property has an explicit camelCase wire name set by JsonPropertyName, so renaming
 * a C# property does not change the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

/// <summary>
/// Members marked required must be set in an object initializer. Kind and State are plain strings
/// rather than enums, so any text passes through unchecked.
/// </summary>
public sealed record SocialPublicationDto
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("ownerId")]
    public required Guid OwnerId { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("sourceLocalId")]
    public required Guid SourceLocalId { get; init; }

    [JsonPropertyName("sourceVersionId")]
    public required Guid SourceVersionId { get; init; }

    [JsonPropertyName("sourceEpochAtPublish")]
    public required long SourceEpochAtPublish { get; init; }

    [JsonPropertyName("sourceDigest")]
    public required string SourceDigest { get; init; }

    [JsonPropertyName("artifactId")]
    public required Guid ArtifactId { get; init; }

    [JsonPropertyName("artifactDigestSha256")]
    public required string ArtifactDigestSha256 { get; init; }

    [JsonPropertyName("sharingGeneration")]
    public required long SharingGeneration { get; init; }

    [JsonPropertyName("friendsAudienceEnabled")]
    public required bool FriendsAudienceEnabled { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("publishedAtUtc")]
    public required DateTimeOffset PublishedAtUtc { get; init; }

    [JsonPropertyName("withdrawnAtUtc")]
    public DateTimeOffset? WithdrawnAtUtc { get; init; }

    [JsonPropertyName("friendsArtifactDeleteAfterUtc")]
    public DateTimeOffset? FriendsArtifactDeleteAfterUtc { get; init; }

    [JsonPropertyName("rowVersion")]
    public required long RowVersion { get; init; }

    /// <summary>
    /// This field and the three after it are left out of the JSON when null instead of being
    /// written as null, so which of them appear varies between payloads.
    /// </summary>
    [JsonPropertyName("accessVia")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccessVia { get; init; }

    [JsonPropertyName("deliveryId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? DeliveryId { get; init; }

    [JsonPropertyName("contentPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContentPath { get; init; }

    [JsonPropertyName("deliveries")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PersonalDeliveryDto>? Deliveries { get; init; }
}

public sealed record SocialPublicationPageDto
{
    [JsonPropertyName("items")]
    public IReadOnlyList<SocialPublicationDto> Items { get; init; } = Array.Empty<SocialPublicationDto>();

    [JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }
}

/// <summary>
/// Enum names are written in camelCase. Because integer values are disallowed, reading a bare
/// number for this enum throws JsonException instead of casting it.
/// </summary>
public sealed class PersonalDeliveryStateJsonConverter : JsonStringEnumConverter<PersonalDeliveryState>
{
    public PersonalDeliveryStateJsonConverter()
        : base(JsonNamingPolicy.CamelCase, allowIntegerValues: false)
    {
    }
}
