/*
 * Describes one artifact reservation as an immutable record. Object initializers must set every
 * property, including the SHA-256 digest text, the byte size and the UTC expiry.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace SeldeVel.Client.Services.Social;

/// <summary>
/// Artifact reservation returned by the social upload-URL api.
/// </summary>
public sealed record ArtifactReservationDto
{
    public required Guid ArtifactId { get; init; }
    public required Guid ReservationId { get; init; }
    public required string Purpose { get; init; }
    public required string Format { get; init; }
    public required string DigestSha256 { get; init; }
    public required int SizeBytes { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
}
