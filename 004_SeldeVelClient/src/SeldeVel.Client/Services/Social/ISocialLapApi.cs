/*
 * Social calls for laps, each wrapped in a ChallengeApiResult: reading one publication or a paged
 * section (cursor and limit), creating a publication tied to an artifact, resharing, changing its
 * audience, granting recipients, reading a delivery, and reserving, uploading and downloading the
 * lap artifact. Every call that changes state takes an idempotency key. The calls that change an
 * existing publication also take the version the caller expects it to have.
 */
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Social;

public interface ISocialLapApi
{
    Task<ChallengeApiResult<SocialPublicationDto>> PublicationAsync(
        Guid publicationId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<SocialPublicationPageDto>> LapPublicationsAsync(
        string section,
        string? cursor,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ties a local lap, its export, its source epoch and content digest to an artifact id. The
    /// audience is the friends flag plus the explicit recipients.
    /// </summary>
    Task<ChallengeApiResult<SocialPublicationDto>> CreateLinkedLapPublicationAsync(
        SocialSessionLap lap,
        Guid lapId,
        Guid exportId,
        long sourceEpoch,
        string contentSha256,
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

    Task<ChallengeApiResult<SocialReshareDto>> ChangeAudienceAsync(
        Guid publicationId,
        bool friendsAudienceEnabled,
        long expectedVersion,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// previouslyRevoked marks a grant to recipients whose earlier access was revoked.
    /// </summary>
    Task<ChallengeApiResult<SocialReshareDto>> GrantRecipientsAsync(
        Guid publicationId,
        IReadOnlyList<Guid> recipientIds,
        bool previouslyRevoked,
        long expectedVersion,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<PersonalDeliveryDto>> DeliveryAsync(
        Guid deliveryId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<ArtifactReservationDto>> ReserveSocialLapArtifactAsync(
        string digestSha256,
        long sizeBytes,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the artifact as a stream, with its length given separately.
    /// </summary>
    Task<ChallengeApiResult<ArtifactUploadDto>> UploadSocialLapArtifactAsync(
        Guid artifactId,
        Stream content,
        long sizeBytes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes into a destination stream owned by the caller and caps it at maxBytes;
    /// SavedLapReferenceService passes LapArtifactCodec.MaxCompressedBytes and reads Ok and Code
    /// from the result.
    /// </summary>
    Task<ChallengeDownloadResult> DownloadSocialLapAsync(
        string contentPath,
        long maxBytes,
        Stream destination,
        CancellationToken cancellationToken = default);
}
