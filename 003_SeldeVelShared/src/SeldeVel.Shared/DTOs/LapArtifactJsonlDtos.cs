using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

// JSON Lines lap artifact DTOs. One file = N lines: 1 header, K samples, 1 footer.

/// <summary>
/// First line of the .jsonl artifact. Carries the lap identity, content revisions,
/// content fingerprints, lap summary, software versions, and the channel + coverage
/// catalog. <see cref="AdditionalFields"/> preserves unknown header keys across round-trips.
/// </summary>
public sealed record LapArtifactHeaderDto
{
    /// <summary>
    /// Each line kind has its own type field, so a reader can tell header, sample and footer apart
    /// before binding the rest. Because the members are required, System.Text.Json rejects a line
    /// that lacks any of them.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("format")]
    public required string Format { get; init; }

    [JsonPropertyName("schemaVersion")]
    public required int SchemaVersion { get; init; }

    [JsonPropertyName("exportId")]
    public required Guid ExportId { get; init; }

    [JsonPropertyName("purpose")]
    public required string Purpose { get; init; }

    [JsonPropertyName("sourceSimulator")]
    public required string SourceSimulator { get; init; }

    [JsonPropertyName("carId")]
    public required string CarId { get; init; }

    [JsonPropertyName("trackId")]
    public required string TrackId { get; init; }

    [JsonPropertyName("layoutId")]
    public required string LayoutId { get; init; }

    [JsonPropertyName("layoutKind")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LayoutKind { get; init; }

    [JsonPropertyName("contentRevisions")]
    public required IReadOnlyDictionary<string, string> ContentRevisions { get; init; }

    [JsonPropertyName("contentFingerprints")]
    public required IReadOnlyDictionary<string, string> ContentFingerprints { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement, so the summary's shape is neither checked nor constrained here.
    /// </summary>
    [JsonPropertyName("lapSummary")]
    public required JsonElement LapSummary { get; init; }

    [JsonPropertyName("captureProfile")]
    public required string CaptureProfile { get; init; }

    [JsonPropertyName("softwareVersions")]
    public required IReadOnlyDictionary<string, string> SoftwareVersions { get; init; }

    [JsonPropertyName("channels")]
    public required IReadOnlyList<LapArtifactChannelDto> Channels { get; init; }

    [JsonPropertyName("coverage")]
    public required LapArtifactCoverageDto Coverage { get; init; }

    /// <summary>
    /// Any header key not bound to a declared property lands here on read and is written back at
    /// the top level on write. It stays null when no such keys exist.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// One line per sample at the configured cadence. Each line carries an index (running
/// counter), the simulator-native timeBase, and a values map keyed by channel whose
/// values may be null.
/// </summary>
public sealed record LapArtifactSampleDto
{
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("index")]
    public required long Index { get; init; }

    [JsonPropertyName("timeBase")]
    public required string TimeBase { get; init; }

    /// <summary>
    /// A channel key with a JSON null value reads back as null, which differs from the key being
    /// absent.
    /// </summary>
    [JsonPropertyName("values")]
    public required IReadOnlyDictionary<string, JsonElement?> Values { get; init; }
}

/// <summary>
/// Last line of the .jsonl artifact. Carries per-channel record counts, the lap summary,
/// the coverage, and a SHA-256 hex of the content.
/// </summary>
public sealed record LapArtifactFooterDto
{
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("recordCounts")]
    public required IReadOnlyDictionary<string, long> RecordCounts { get; init; }

    [JsonPropertyName("summary")]
    public required JsonElement Summary { get; init; }

    [JsonPropertyName("coverage")]
    public required LapArtifactCoverageDto Coverage { get; init; }

    [JsonPropertyName("contentSha256")]
    public required string ContentSha256 { get; init; }
}
