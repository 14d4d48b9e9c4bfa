/*
 * Describes one entry's result within an IntegrityReportDto; path, result and code are always
 * required.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record IntegrityReportEntryResultDto
{
    [JsonPropertyName("relativePath")]
    public required string RelativePath { get; init; }

    [JsonPropertyName("result")]
    public required string Result { get; init; }

    [JsonPropertyName("code")]
    public required string Code { get; init; }

    /// <summary>
    /// Null values are left out when writing, so the key may be absent and reads back as null.
    /// </summary>
    [JsonPropertyName("observedSha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ObservedSha256 { get; init; }

    [JsonPropertyName("observedSizeBytes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ObservedSizeBytes { get; init; }
}
