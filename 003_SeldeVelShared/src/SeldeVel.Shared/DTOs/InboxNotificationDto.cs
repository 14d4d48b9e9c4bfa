/*
 * Describes one inbox notification as carried over JSON, with its availability and deadline times,
 * read time, a free-form payload and the actions offered on it.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record InboxNotificationDto
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("entityType")]
    public required string EntityType { get; init; }

    [JsonPropertyName("entityId")]
    public required string EntityId { get; init; }

    [JsonPropertyName("availableAtUtc")]
    public required DateTimeOffset AvailableAtUtc { get; init; }

    [JsonPropertyName("deadlineAtUtc")]
    public DateTimeOffset? DeadlineAtUtc { get; init; }

    [JsonPropertyName("readAtUtc")]
    public DateTimeOffset? ReadAtUtc { get; init; }

    [JsonPropertyName("payload")]
    public required System.Text.Json.JsonElement Payload { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two separately deserialized DTOs with
    /// identical actions are not equal.
    /// </summary>
    [JsonPropertyName("actions")]
    public required IReadOnlyList<NotificationActionDto> Actions { get; init; }

    [JsonPropertyName("rowVersion")]
    public required long RowVersion { get; init; }
}
