using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

/// <summary>
/// Immutable competitive track-layout selection included in the frozen evidence
/// context for a Ranking-1 challenge.
/// </summary>
public sealed record FrozenCompetitiveTrackLayoutDto
{
    /// <summary>
    /// Revision identifier for the selected layout.
    /// </summary>
    [JsonPropertyName("revisionId")]
    public required Guid RevisionId { get; init; }

    /// <summary>
    /// Layout kind: Layout or PracticeLayout.
    /// </summary>
    [JsonPropertyName("layoutKind")]
    public required string LayoutKind { get; init; }

    /// <summary>
    /// Technical layout identifier within the track content.  Nullable.
    /// </summary>
    [JsonPropertyName("technicalLayoutId")]
    public string? TechnicalLayoutId { get; init; }

    /// <summary>
    /// Human-readable display name.
    /// </summary>
    [JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }
}

/// <summary>
/// Compact UI DTO that bundles the selected competitive car/track/layout and the
/// associated content manifest identifier.
///
/// Contains only identifiers and display projections from the frozen competitive context.
/// No raw content, rating metrics, raw rates, admin paths, or notes.
/// </summary>
public sealed record FrozenCompetitiveContentSelectionDto
{
    /// <summary>
    /// Selected competitive car, reusing the canonical FrozenCompetitiveContentItemDto
    /// with Kind = "Car".
    /// </summary>
    [JsonPropertyName("car")]
    public required FrozenCompetitiveContentItemDto Car { get; init; }

    /// <summary>
    /// Selected competitive track, reusing the canonical FrozenCompetitiveContentItemDto
    /// with Kind = "Track".
    /// </summary>
    [JsonPropertyName("track")]
    public required FrozenCompetitiveContentItemDto Track { get; init; }

    /// <summary>
    /// Selected competitive track layout.
    /// </summary>
    [JsonPropertyName("layout")]
    public required FrozenCompetitiveTrackLayoutDto Layout { get; init; }

    /// <summary>
    /// Content manifest identifier associated with the selected competitive context.
    /// </summary>
    [JsonPropertyName("contentManifestId")]
    public required Guid ContentManifestId { get; init; }
}
