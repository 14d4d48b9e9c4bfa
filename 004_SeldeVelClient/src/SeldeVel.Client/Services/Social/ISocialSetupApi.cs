/*
 * Social calls for setups, with the same shape as the lap contract: single and paged publications,
 * creation tied to an artifact, resharing, deliveries, and artifact reserve, upload and download.
 * A setup publication names a setup, a version and a content hash. This contract has no
 * audience-change or grant call.
 */
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Social;

public interface ISocialSetupApi
{
    Task<ChallengeApiResult<SocialPublicationDto>> PublicationAsync(
        Guid publicationId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<SocialPublicationPageDto>> PublicationsAsync(
        string section,
        string? cursor,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Each publication points at one setup version, and its content hash ties it to the uploaded
    /// artifact.
    /// </summary>
    Task<ChallengeApiResult<SocialPublicationDto>> CreateSetupPublicationAsync(
        Guid setupId,
        Guid versionId,
        long sourceEpoch,
        string contentHash,
        Guid artifactId,
        bool friendsAudienceEnabled,
        IReadOnlyList<Guid> recipientIds,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<SocialReshareDto>> ResharePublicationAsync(
        Guid publicationId,
        long sourceEpoch,
        bool friendsAudienceEnabled,
        IReadOnlyList<Guid> recipientIds,
        long expectedVersion,
        string idempotencyKey,
        Guid? replacementArtifactId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<PersonalDeliveryDto>> DeliveryAsync(
        Guid deliveryId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The size is an int here, unlike the long used by the lap contract.
    /// </summary>
    Task<ChallengeApiResult<ArtifactReservationDto>> ReserveSetupArtifactAsync(
        string digestSha256,
        int sizeBytes,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The whole setup is passed as in-memory bytes rather than a stream.
    /// </summary>
    Task<ChallengeApiResult<ArtifactUploadDto>> UploadSetupArtifactAsync(
        Guid artifactId,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default);

    Task<ChallengeDownloadResult> DownloadSocialAsync(
        string contentPath,
        long maxBytes,
        Stream destination,
        CancellationToken cancellationToken = default);
}
