/*
 * Describes one file entry of a content manifest in JSON: its relative path, SHA-256 string, size
 * in bytes, effect class, required flag and source component id, all of which must be present when
 * deserializing.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record ContentManifestEntryDto
{
    [JsonPropertyName("relativePath")] public required string RelativePath { get; init; }
    [JsonPropertyName("sha256")] public required string Sha256 { get; init; }
    [JsonPropertyName("sizeBytes")] public required long SizeBytes { get; init; }
    [JsonPropertyName("effectClass")] public required string EffectClass { get; init; }
    [JsonPropertyName("required")] public required bool Required { get; init; }
    [JsonPropertyName("sourceComponentId")] public required string SourceComponentId { get; init; }
}
