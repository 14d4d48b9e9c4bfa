using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

/// <summary>
/// One declared channel of a lap artifact: its id, primitive type, unit, source, schema, semantics and what an
/// absent value means.
/// </summary>
public sealed record LapArtifactChannelDto
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("primitiveType")]
    public required string PrimitiveType { get; init; }

    [JsonPropertyName("unit")]
    public required string Unit { get; init; }

    [JsonPropertyName("source")]
    public required string Source { get; init; }

    [JsonPropertyName("schema")]
    public required string Schema { get; init; }

    [JsonPropertyName("semantics")]
    public required string Semantics { get; init; }

    [JsonPropertyName("absenceMeaning")]
    public required string AbsenceMeaning { get; init; }
}

/// <summary>
/// Coverage of a lap artifact: the capture profile, the channels present, the source epochs, the coverage gaps,
/// the provenance records and the time base of the samples.
/// </summary>
public sealed record LapArtifactCoverageDto
{
    [JsonPropertyName("captureProfile")]
    public required string CaptureProfile { get; init; }

    [JsonPropertyName("presentChannelIds")]
    public required IReadOnlyList<string> PresentChannelIds { get; init; }

    [JsonPropertyName("sourceEpochIds")]
    public required IReadOnlyList<Guid> SourceEpochIds { get; init; }

    [JsonPropertyName("gaps")]
    public required IReadOnlyList<JsonElement> Gaps { get; init; }

    [JsonPropertyName("provenance")]
    public required IReadOnlyList<JsonElement> Provenance { get; init; }

    [JsonPropertyName("timeBase")]
    public required string TimeBase { get; init; }
}
