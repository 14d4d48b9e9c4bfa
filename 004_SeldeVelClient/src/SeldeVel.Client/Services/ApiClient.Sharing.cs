/*
 * Covers lap and setup sharing against the social and artifact-upload routes. A file is shared
 * through the artifact calls first: it is reserved with its digest and size, its bytes are
 * uploaded under the artifact id, and that artifact id is then passed when creating the
 * publication. Later changes to a publication (reshare, audience, recipients, withdrawal,
 * revocation) carry the version the caller expects. The create, reserve and change calls forward
 * an idempotency key to CallAsync. Downloads and the saved-copy acknowledgement go through
 * separate helpers.
 */
using System.Net.Http.Headers;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services;

/// <summary>Lap and setup sharing: publications, their audience and recipients, personal deliveries, the artifact
/// uploads behind them, downloads and the saved-copy acknowledgement.</summary>
public sealed partial class ApiClient : ISocialLapApi, ISocialSetupApi
{
    /// <summary>
    /// Fetches a single publication, with its id written as a hyphenated GUID in the route.
    /// </summary>
    public Task<ChallengeApiResult<SocialPublicationDto>> PublicationAsync(
        Guid publicationId, CancellationToken cancellationToken = default) =>
        CallAsync<SocialPublicationDto>(HttpMethod.Get, $"/api/social/publications/{publicationId:D}",
            cancellationToken: cancellationToken);

    /// <summary>
    /// Lap lists use the shared page helper with kind "lap"; section, cursor and limit pass through
    /// unchanged.
    /// </summary>
    public Task<ChallengeApiResult<SocialPublicationPageDto>> LapPublicationsAsync(
        string section, string? cursor, int limit, CancellationToken cancellationToken = default) =>
        PublicationPageAsync("lap", section, cursor, limit, cancellationToken);

    /// <summary>
    /// Despite its general name, this lists setup publications only: it passes kind "setup" to the
    /// same page helper.
    /// </summary>
    public Task<ChallengeApiResult<SocialPublicationPageDto>> PublicationsAsync(
        string section, string? cursor, int limit, CancellationToken cancellationToken = default) =>
        PublicationPageAsync("setup", section, cursor, limit, cancellationToken);

    /// <summary>
    /// Lap publications post to the same route as setup ones and are told apart by kind; only they
    /// also carry the session summary. The local lap id becomes sourceLocalId, the export id
    /// sourceVersionId and the content SHA-256 sourceDigest.
    /// </summary>
    public Task<ChallengeApiResult<SocialPublicationDto>> CreateLinkedLapPublicationAsync(
        SocialSessionLap lap, Guid lapId, Guid exportId, long sourceEpoch, string contentSha256, Guid artifactId,
        bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds, string idempotencyKey,
        CancellationToken cancellationToken = default) =>
        CallAsync<SocialPublicationDto>(HttpMethod.Post, "/api/social/publications", new
        {
            kind = "lap",
            session = lap,
            sourceLocalId = lapId,
            sourceVersionId = exportId,
            sourceEpoch,
            sourceDigest = contentSha256,
            artifactId,
            friendsAudienceEnabled,
            recipientIds,
        }, cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>
    /// Same body as the lap variant but without a session: setupId, versionId and contentHash fill
    /// sourceLocalId, sourceVersionId and sourceDigest.
    /// </summary>
    public Task<ChallengeApiResult<SocialPublicationDto>> CreateSetupPublicationAsync(
        Guid setupId, Guid versionId, long sourceEpoch, string contentHash, Guid artifactId,
        bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds, string idempotencyKey,
        CancellationToken cancellationToken = default) =>
        CallAsync<SocialPublicationDto>(HttpMethod.Post, "/api/social/publications", new
        {
            kind = "setup",
            sourceLocalId = setupId,
            sourceVersionId = versionId,
            sourceEpoch,
            sourceDigest = contentHash,
            artifactId,
            friendsAudienceEnabled,
            recipientIds,
        }, cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>
    /// Reshare sends the new source epoch, audience and recipients with the expected publication
    /// version; an optional replacementArtifactId names a different uploaded artifact.
    /// </summary>
    public Task<ChallengeApiResult<SocialReshareDto>> ResharePublicationAsync(
        Guid publicationId, long sourceEpoch, bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds,
        long expectedVersion, string idempotencyKey, Guid? replacementArtifactId,
        CancellationToken cancellationToken = default) =>
        CallAsync<SocialReshareDto>(HttpMethod.Post, $"/api/social/publications/{publicationId:D}/reshare",
            new { sourceEpoch, friendsAudienceEnabled, recipientIds, expectedVersion, replacementArtifactId },
            cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>
    /// Changes only the friends audience flag, sent with the publication version the caller last
    /// saw.
    /// </summary>
    public Task<ChallengeApiResult<SocialReshareDto>> ChangeAudienceAsync(
        Guid publicationId, bool friendsAudienceEnabled, long expectedVersion, string idempotencyKey,
        CancellationToken cancellationToken = default) =>
        CallAsync<SocialReshareDto>(HttpMethod.Post, $"/api/social/publications/{publicationId:D}/audience",
            new { friendsAudienceEnabled, expectedVersion }, cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>
    /// Recipients are copied into an array for the body; previouslyRevoked is forwarded as given,
    /// with the expected version.
    /// </summary>
    public Task<ChallengeApiResult<SocialReshareDto>> GrantRecipientsAsync(
        Guid publicationId, IReadOnlyList<Guid> recipientIds, bool previouslyRevoked, long expectedVersion,
        string idempotencyKey, CancellationToken cancellationToken = default) =>
        CallAsync<SocialReshareDto>(HttpMethod.Post, $"/api/social/publications/{publicationId:D}/recipients",
            new { recipientIds = recipientIds.ToArray(), previouslyRevoked, expectedVersion },
            cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>
    /// Withdrawal needs only the expected version in its body.
    /// </summary>
    public Task<ChallengeApiResult<SocialReshareDto>> WithdrawPublicationAsync(
        Guid publicationId, long expectedVersion, string idempotencyKey, CancellationToken cancellationToken = default) =>
        CallAsync<SocialReshareDto>(HttpMethod.Post, $"/api/social/publications/{publicationId:D}/withdraw",
            new { expectedVersion }, cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>
    /// Both ids go in the route and only the expected version in the body.
    /// </summary>
    public Task<ChallengeApiResult<SocialReshareDto>> RevokeRecipientAsync(
        Guid publicationId, Guid recipientId, long expectedVersion, string idempotencyKey,
        CancellationToken cancellationToken = default) =>
        CallAsync<SocialReshareDto>(HttpMethod.Post,
            $"/api/social/publications/{publicationId:D}/recipients/{recipientId:D}/revoke",
            new { expectedVersion }, cancellationToken, idempotencyKey: idempotencyKey);

    public Task<ChallengeApiResult<PersonalDeliveryDto>> DeliveryAsync(
        Guid deliveryId, CancellationToken cancellationToken = default) =>
        CallAsync<PersonalDeliveryDto>(HttpMethod.Get, $"/api/social/deliveries/{deliveryId:D}",
            cancellationToken: cancellationToken);

    /// <summary>
    /// Lap artifacts reserve under section "social-lap" with format "mpw-lap-v1", taking a long
    /// size.
    /// </summary>
    public Task<ChallengeApiResult<ArtifactReservationDto>> ReserveSocialLapArtifactAsync(
        string digestSha256, long sizeBytes, string idempotencyKey, CancellationToken cancellationToken = default) =>
        ReserveArtifactAsync("social-lap", "mpw-lap-v1", digestSha256, sizeBytes, idempotencyKey, cancellationToken);

    /// <summary>
    /// Setup artifacts use section "social-setup" and format "mpw-setup-v1"; the int size widens to
    /// the helper's long.
    /// </summary>
    public Task<ChallengeApiResult<ArtifactReservationDto>> ReserveSetupArtifactAsync(
        string digestSha256, int sizeBytes, string idempotencyKey, CancellationToken cancellationToken = default) =>
        ReserveArtifactAsync("social-setup", "mpw-setup-v1", digestSha256, sizeBytes, idempotencyKey, cancellationToken);

    public Task<ChallengeApiResult<ArtifactUploadDto>> UploadSocialLapArtifactAsync(
        Guid artifactId, Stream content, long sizeBytes, CancellationToken cancellationToken = default)
    {
        // The caller's stream is wrapped with a 64 KiB buffer and is read from its current
        // position.
        var body = new StreamContent(content, 65_536);
        // Setting the length from sizeBytes gives the request a fixed Content-Length instead of
        // chunked transfer, so sizeBytes must equal the number of bytes the stream will yield.
        body.Headers.ContentLength = sizeBytes;
        return UploadArtifactAsync(artifactId, body, cancellationToken);
    }

    /// <summary>
    /// Setup bytes are already in memory, so ReadOnlyMemoryContent supplies the length itself.
    /// </summary>
    public Task<ChallengeApiResult<ArtifactUploadDto>> UploadSetupArtifactAsync(
        Guid artifactId, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default) =>
        UploadArtifactAsync(artifactId, new ReadOnlyMemoryContent(content), cancellationToken);

    /// <summary>
    /// Both download methods share one helper, passing contentPath, maxBytes and destination
    /// through unchanged.
    /// </summary>
    public Task<ChallengeDownloadResult> DownloadSocialLapAsync(
        string contentPath, long maxBytes, Stream destination, CancellationToken cancellationToken = default) =>
        DownloadContentAsync(contentPath, maxBytes, destination, cancellationToken);

    public Task<ChallengeDownloadResult> DownloadSocialAsync(
        string contentPath, long maxBytes, Stream destination, CancellationToken cancellationToken = default) =>
        DownloadContentAsync(contentPath, maxBytes, destination, cancellationToken);

    /// <summary>Tells the sender's service that a received setup or lap was saved here (the outbox entry's ack).</summary>
    public Task<DeliveryAcknowledgementResult> SendSavedDeliveryAcknowledgementAsync(
        LocalActionOutbox.SavedDeliveryAck entry, CancellationToken cancellationToken = default) =>
        DeliveryAcknowledgementHttp.SendAsync(_http, BaseUrl, JwtToken ?? string.Empty, entry, cancellationToken);

    /// <summary>
    /// The two public list methods call this helper with kind "lap" or "setup".
    /// </summary>
    private Task<ChallengeApiResult<SocialPublicationPageDto>> PublicationPageAsync(
        string kind, string section, string? cursor, int limit, CancellationToken cancellationToken) =>
        CallAsync<SocialPublicationPageDto>(HttpMethod.Get, "/api/social/publications" + Query(
            ("kind", kind), ("section", section), ("cursor", cursor), ("limit", limit)), cancellationToken: cancellationToken);

    /// <summary>
    /// The reservation body holds section, format, digest and size; the idempotency key goes to
    /// CallAsync apart from the body.
    /// </summary>
    private Task<ChallengeApiResult<ArtifactReservationDto>> ReserveArtifactAsync(
        string section, string format, string digestSha256, long sizeBytes, string idempotencyKey,
        CancellationToken cancellationToken) =>
        CallAsync<ArtifactReservationDto>(HttpMethod.Post, "/api/artifact-uploads",
            new { section, format, digestSha256, sizeBytes }, cancellationToken, idempotencyKey: idempotencyKey);

    private Task<ChallengeApiResult<ArtifactUploadDto>> UploadArtifactAsync(
        Guid artifactId, HttpContent content, CancellationToken cancellationToken)
    {
        // Both upload paths meet here, and each one gets an application/octet-stream content type,
        // replacing any set earlier.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The prepared content is passed as content, not as a body to serialize.
        return CallAsync<ArtifactUploadDto>(HttpMethod.Put, $"/api/artifact-uploads/{artifactId:D}/content",
            cancellationToken: cancellationToken, content: content);
    }
}
