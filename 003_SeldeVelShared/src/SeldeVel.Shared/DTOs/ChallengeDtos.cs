using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

/// <summary>
/// Canonical challenge read model, including requirement links, image reference,
/// cancellation reason and all temporal fields.
/// Admin visibility does not change this shape.
/// </summary>
public sealed record ChallengeDto
{
    /// <summary>
    /// Challenge identifier.
    /// </summary>
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    /// <summary>
    /// User-visible title.
    /// </summary>
    [JsonPropertyName("title")]
    public required string Title { get; init; }

    /// <summary>
    /// User-visible description.
    /// </summary>
    [JsonPropertyName("description")]
    public required string Description { get; init; }

    /// <summary>
    /// Optional logical image reference; not a raw path and not original notes.
    /// </summary>
    [JsonPropertyName("imageRef")]
    public string? ImageRef { get; init; }

    /// <summary>
    /// Ordered requirement links.
    /// </summary>
    [JsonPropertyName("requirementLinks")]
    public required IReadOnlyList<string> RequirementLinks { get; init; }

    /// <summary>
    /// Persisted state: Published, Closed, Cancelled, or Deleted.
    /// </summary>
    [JsonPropertyName("state")]
    public required string State { get; init; }

    /// <summary>
    /// Current immutable rule version.
    /// </summary>
    [JsonPropertyName("currentRuleVersionId")]
    public required Guid CurrentRuleVersionId { get; init; }

    /// <summary>
    /// First publication timestamp; null while not yet published.
    /// </summary>
    [JsonPropertyName("publishedAtUtc")]
    public DateTimeOffset? PublishedAtUtc { get; init; }

    /// <summary>
    /// Favorable event interval start.
    /// </summary>
    [JsonPropertyName("startsAtUtc")]
    public required DateTimeOffset StartsAtUtc { get; init; }

    /// <summary>
    /// Favorable event interval end.
    /// </summary>
    [JsonPropertyName("closesAtUtc")]
    public required DateTimeOffset ClosesAtUtc { get; init; }

    /// <summary>
    /// Intake deadline for submissions.
    /// </summary>
    [JsonPropertyName("receiveUntilUtc")]
    public required DateTimeOffset ReceiveUntilUtc { get; init; }

    /// <summary>
    /// Cancellation reason, present only when State is Cancelled.
    /// </summary>
    [JsonPropertyName("cancelReason")]
    public string? CancelReason { get; init; }

    /// <summary>
    /// Logical deletion timestamp, present only when State is Deleted.
    /// </summary>
    [JsonPropertyName("deletedAtUtc")]
    public DateTimeOffset? DeletedAtUtc { get; init; }

    /// <summary>
    /// Identifier of the creator. Not a public identity.
    /// </summary>
    [JsonPropertyName("createdBy")]
    public Guid? CreatedBy { get; init; }

    /// <summary>
    /// Optimistic concurrency version.
    /// </summary>
    [JsonPropertyName("rowVersion")]
    public required long RowVersion { get; init; }
}
