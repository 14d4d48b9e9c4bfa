/*
 * Maps a JSON artifact-link object with camelCase names onto an immutable record; Reason is
 * optional, and the size, digest and path may be null.
 */
namespace SeldeVel.Client.Services.Challenges;

using System.Text.Json.Serialization;

public sealed record EntryArtifactLinkDto(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("sizeBytes")] long? SizeBytes,
    [property: JsonPropertyName("digestSha256")] string? DigestSha256,
    [property: JsonPropertyName("contentPath")] string? ContentPath,
    [property: JsonPropertyName("reason")] string? Reason = null);
