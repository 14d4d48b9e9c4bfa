/*
 * Holds a confirmed artifact as an immutable record with every property required. Unlike the
 * reservation, it adds State and a RowVersion number and drops the reservation id and expiry.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace SeldeVel.Client.Services.Social;

/// <summary>
/// Completed social artifact returned by confirm.
/// </summary>
public sealed record ArtifactUploadDto
{
    public required Guid ArtifactId { get; init; }
    public required string Purpose { get; init; }
    public required string Format { get; init; }
    public required string DigestSha256 { get; init; }
    public required int SizeBytes { get; init; }
    public required string State { get; init; }
    public required long RowVersion { get; init; }
}
