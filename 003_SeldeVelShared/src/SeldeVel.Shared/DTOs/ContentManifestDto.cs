/*
 * Describes a content manifest as an immutable record whose required members must all appear in
 * the JSON, while the approval fields may be absent. Loosely shaped parts stay as raw JsonElement
 * values, leaving their structure to the code that reads them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record ContentManifestDto
{
    [JsonPropertyName("manifestId")]
    public required Guid ManifestId { get; init; }

    [JsonPropertyName("revision")]
    public required int Revision { get; init; }

    [JsonPropertyName("manifestDigest")]
    public required string ManifestDigest { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("carId")]
    public required string CarId { get; init; }

    [JsonPropertyName("trackId")]
    public required string TrackId { get; init; }

    [JsonPropertyName("layoutId")]
    public required string LayoutId { get; init; }

    [JsonPropertyName("acContentVersion")]
    public required string AcContentVersion { get; init; }

    /// <summary>
    /// The object is kept verbatim whatever its JSON kind; a JSON null here gives an element of
    /// kind Null and still satisfies the required check.
    /// </summary>
    [JsonPropertyName("contentBuildMetadata")]
    public required JsonElement ContentBuildMetadata { get; init; }

    [JsonPropertyName("capabilityProfileId")]
    public required Guid CapabilityProfileId { get; init; }

    [JsonPropertyName("carDataMode")]
    public required string CarDataMode { get; init; }

    /// <summary>
    /// Record equality compares these lists through their own Equals, so two manifests built from
    /// separate but equal List&lt;T&gt; instances are not equal.
    /// </summary>
    [JsonPropertyName("entries")]
    public required IReadOnlyList<ContentManifestEntryDto> Entries { get; init; }

    [JsonPropertyName("closedScopes")]
    public required IReadOnlyList<string> ClosedScopes { get; init; }

    [JsonPropertyName("forbiddenAlternates")]
    public required IReadOnlyList<string> ForbiddenAlternates { get; init; }

    [JsonPropertyName("allowedCosmeticScopes")]
    public required IReadOnlyList<string> AllowedCosmeticScopes { get; init; }

    [JsonPropertyName("dependencies")]
    public required IReadOnlyList<JsonElement> Dependencies { get; init; }

    [JsonPropertyName("provenance")]
    public required IReadOnlyList<JsonElement> Provenance { get; init; }

    /// <summary>
    /// These are nullable and not required, so a missing key leaves both null; nothing here ties
    /// them to Status or to each other.
    /// </summary>
    [JsonPropertyName("approvedBy")]
    public Guid? ApprovedBy { get; init; }

    [JsonPropertyName("approvedAt")]
    public DateTimeOffset? ApprovedAt { get; init; }
}
