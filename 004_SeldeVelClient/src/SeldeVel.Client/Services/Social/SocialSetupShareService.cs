/*
 * Publishes one setup version to a social audience. It either reshares the caller's existing
 * publication or uploads the setup's exact serialized bytes and creates a new publication.
 * ShareAsync first pages through the caller's sent publications to find one for the same setup and
 * version, then picks a path by its state. Every server call carries a key built from the version,
 * the audience flag, the sorted recipients and the source epoch, so repeating the same request
 * yields the same key. Two records at the end carry source-removal acknowledgements and local
 * removal state.
 */
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using System.Security.Cryptography;
using System.Text;

namespace SeldeVel.Client.Services.Social;

public sealed class SocialSetupShareService
{
    private readonly ISocialSetupApi _api;
    public SocialSetupShareService(ISocialSetupApi api) => _api = api;

    public async Task<ChallengeApiResult<SocialPublicationDto?>> ShareAsync(SetupSummaryDto setup,
        SetupVersionDto version, bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds,
        long sourceEpoch = 0, CancellationToken cancellationToken = default)
    {
        // An empty recipient list is accepted only when the friends audience is on, and the
        // version must belong to the setup.
        if (setup.Id == Guid.Empty || version.Id == Guid.Empty ||
            version.SetupId != setup.Id || (!friendsAudienceEnabled && recipientIds.Count == 0))
            return new(false, null, "INVALID_REQUEST");
        var existing = await FindOwnPublicationAsync(setup.Id, version.Id, cancellationToken).ConfigureAwait(false);
        if (!existing.Success) return new(false, null, existing.Code);
        var active = existing.Data;
        // An active publication is reshared with RowVersion minus one as the expected version; for
        // RowVersion 1 this path is skipped.
        if (active is { State: "active", RowVersion: > 1 })
        {
            var reshared = await _api.ResharePublicationAsync(active.Id, sourceEpoch, friendsAudienceEnabled,
                recipientIds, active.RowVersion - 1, ReshareKey(active.Id, active.RowVersion - 1,
                friendsAudienceEnabled, recipientIds, sourceEpoch), null, cancellationToken).ConfigureAwait(false);
            if (reshared.Success)
            {
                var refreshed = await _api.PublicationAsync(active.Id, cancellationToken).ConfigureAwait(false);
                // If the refetch fails, the reshare still counts as a success and the publication
                // found earlier is returned.
                return refreshed is { Success: true, Data: not null } ? refreshed : new(true, active, null);
            }
            // Only these conflict codes fall through; any other failure is returned. Since found
            // is the same active record, the withdrawn branch below does not match, so a
            // fall-through ends in a fresh upload and create.
            if (reshared.Code is not ("VERSION_CONFLICT" or "STATE_CONFLICT" or "NOT_FOUND" or "IDEMPOTENCY_CONFLICT" or "ARTIFACT_UNAVAILABLE"))
                return new(false, null, reshared.Code);
        }
        var found = existing.Data;
        if (found is { State: "withdrawn" or "source_deleted" })
        {
            var reshareKey = ReshareKey(found.Id, found.RowVersion, friendsAudienceEnabled, recipientIds, sourceEpoch);
            var reshared = await _api.ResharePublicationAsync(found.Id, sourceEpoch, friendsAudienceEnabled, recipientIds,
                found.RowVersion, reshareKey, null, cancellationToken).ConfigureAwait(false);
            if (reshared is { Success: false, Code: "ARTIFACT_UNAVAILABLE" })
            {
                // The reserve key includes the row version, so a re-upload during reshare does not
                // share a key with the first upload of this version.
                var uploaded = await UploadExactBytesAsync(setup, version, $"setup-artifact-{version.Id:N}-reshare-{found.RowVersion}", cancellationToken).ConfigureAwait(false);
                if (!uploaded.Success || uploaded.Data is null) return new(false, null, uploaded.Code);
                // The retry reuses the same reshare key and now names the newly uploaded artifact.
                reshared = await _api.ResharePublicationAsync(found.Id, sourceEpoch, friendsAudienceEnabled, recipientIds,
                    found.RowVersion, reshareKey, uploaded.Data.ArtifactId, cancellationToken).ConfigureAwait(false);
            }
            if (!reshared.Success) return new(false, null, reshared.Code);
            var refreshed = await _api.PublicationAsync(found.Id, cancellationToken).ConfigureAwait(false);
            // When the refetch fails, a local copy is built from the reshare result's state, or
            // "active" if none, with the requested audience flag.
            return refreshed is { Success: true, Data: not null } ? refreshed
                : new(true, found with { State = reshared.Data?.State ?? "active",
                    FriendsAudienceEnabled = friendsAudienceEnabled }, null);
        }
        var uploadResult = await UploadExactBytesAsync(setup, version,
            $"setup-artifact-{version.Id:N}", cancellationToken).ConfigureAwait(false);
        if (!uploadResult.Success || uploadResult.Data is null) return new(false, null, uploadResult.Code);
        var upload = uploadResult.Data;
        // Sorting makes the key independent of recipient order, so [b, a] and [a, b] give the same
        // string.
        var orderedRecipients = string.Join(",", recipientIds.OrderBy(id => id).Select(id => id.ToString("N")));
        // With sourceEpoch 0 the epoch is left out of the hashed text, so the key is the one an
        // epoch-less request produces.
        var requestKey = $"setup-publication-{version.Id:N}-{ShortHash(sourceEpoch == 0
            ? $"{friendsAudienceEnabled}:{orderedRecipients}" : $"{friendsAudienceEnabled}:{orderedRecipients}:{sourceEpoch}")}";
        return await _api.CreateSetupPublicationAsync(setup.Id, version.Id, sourceEpoch,
            version.ContentHash.ToLowerInvariant(), upload.ArtifactId, friendsAudienceEnabled, recipientIds,
            requestKey, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ChallengeApiResult<ArtifactUploadDto>> UploadExactBytesAsync(SetupSummaryDto setup,
        SetupVersionDto version, string reserveKeyBase, CancellationToken cancellationToken)
    {
        // The same setup and version always produce the same local id for the exported artifact.
        var localId = StableGuid("setup-export", setup.Id, version.Id);
        SetupArtifactReadResult exported;
        try { exported = SetupArtifactCodec.Serialize(SetupArtifactCodec.FromLibraryVersion(setup, version, localId)); }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException)
        { return new(false, null, "INVALID_SETUP"); }

        var currentKey = reserveKeyBase;
        ChallengeApiResult<ArtifactReservationDto> reservation;
        while (true)
        {
            reservation = await _api.ReserveSetupArtifactAsync(exported.DigestSha256,
                exported.OriginalBytes.Length, currentKey, cancellationToken).ConfigureAwait(false);
            if (!reservation.Success || reservation.Data is null) return new(false, null, reservation.Code);
            // The loop stops on an unexpired reservation or after the suffixed retry. An expired
            // reservation under the base key causes one more reserve with the expired
            // reservation's id appended, so there are at most two calls.
            if (reservation.Data.ExpiresAtUtc > DateTimeOffset.UtcNow || currentKey != reserveKeyBase) break;
            currentKey = $"{reserveKeyBase}-{reservation.Data.ReservationId:N}";
        }
        // The server's reservation must match the local digest (compared case-sensitively) and
        // byte length before any bytes are sent.
        if (!string.Equals(reservation.Data.DigestSha256, exported.DigestSha256, StringComparison.Ordinal) ||
            reservation.Data.SizeBytes != exported.OriginalBytes.Length)
            return new(false, null, "ARTIFACT_MISMATCH");

        var upload = await _api.UploadSetupArtifactAsync(reservation.Data.ArtifactId, exported.OriginalBytes,
            cancellationToken).ConfigureAwait(false);
        if (!upload.Success || upload.Data is null) return new(false, null, upload.Code);
        // The upload counts only once the server reports READY and the same digest it was given.
        if (upload.Data.State != "READY" || upload.Data.DigestSha256 != exported.DigestSha256)
            return new(false, null, "ARTIFACT_MISMATCH");
        return new(true, upload.Data, null);
    }

    private async Task<ChallengeApiResult<SocialPublicationDto?>> FindOwnPublicationAsync(Guid sourceLocalId,
        Guid sourceVersionId, CancellationToken cancellationToken)
    {
        string? cursor = null;
        do
        {
            var page = await _api.PublicationsAsync("sent", cursor, 100, cancellationToken).ConfigureAwait(false);
            // NOT_FOUND from the list means no publications exist, not an error, so the search
            // reports none found.
            if (page.Code == "NOT_FOUND") return new(true, null, null);
            if (!page.Success || page.Data is null) return new(false, null, page.Code);
            // Only the first matching setup item is used; later pages are not read once a match
            // appears.
            var item = page.Data.Items.FirstOrDefault(item => item.Kind == "setup" &&
                item.SourceLocalId == sourceLocalId && item.SourceVersionId == sourceVersionId);
            if (item is not null) return new(true, item, null);
            // A null cursor ends paging, and then no match is reported.
            cursor = page.Data.NextCursor;
        } while (cursor is not null);
        return new(true, null, null);
    }

    /// <summary>
    /// The key binds the publication, the expected row version and a hash of the audience settings,
    /// so a changed audience or epoch gives a new key.
    /// </summary>
    private static string ReshareKey(Guid publicationId, long expectedVersion, bool friendsAudienceEnabled,
        IReadOnlyList<Guid> recipientIds, long sourceEpoch)
    {
        var orderedRecipients = string.Join(",", recipientIds.OrderBy(id => id).Select(id => id.ToString("N")));
        return $"setup-reshare-{publicationId:N}-{expectedVersion}-{ShortHash(
            $"{friendsAudienceEnabled}:{orderedRecipients}:{sourceEpoch}")}";
    }

    private static Guid StableGuid(string scope, Guid setupId, Guid versionId)
    {
        // The first 16 bytes of the SHA-256 of "scope:setup:version" become the Guid bytes.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{scope}:{setupId:N}:{versionId:N}"));
        Span<byte> bytes = stackalloc byte[16];
        hash.AsSpan(0, 16).CopyTo(bytes);
        // This sets the high nibble of byte 7 to 4 and the top two bits of byte 8 to 10, the
        // version and variant positions in .NET's Guid byte order.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    /// <summary>
    /// Keeps the first 16 lowercase hex characters, which is 64 bits of the digest.
    /// </summary>
    private static string ShortHash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..16];
}

/// <summary>
/// Removal acknowledgement read from JSON with camelCase names; the five required fields must be
/// present, while the previous epoch defaults to 0 and the withdrawn ids default to an empty list.
/// </summary>
public sealed record SourceRemovalAckDto
{
    [System.Text.Json.Serialization.JsonPropertyName("removalOperationId")]
    public required Guid RemovalOperationId { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public required string Kind { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("sourceLocalId")]
    public required Guid SourceLocalId { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("state")]
    public required string State { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("sourceEpoch")]
    public required long SourceEpoch { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("previousSourceEpoch")]
    public long PreviousSourceEpoch { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("withdrawnPublicationIds")]
    public IReadOnlyList<Guid> WithdrawnPublicationIds { get; init; } = Array.Empty<Guid>();
}

/// <summary>
/// Local removal record keyed by account and service origin; the acknowledged epoch and failure
/// code stay null unless they are set.
/// </summary>
public sealed record SourceRemoval(Guid AccountId, string ServiceOrigin, Guid RemovalOperationId, string Kind,
    Guid SourceLocalId, long SourceEpoch, SourceRemovalAction Action, SourceRemovalState State,
    long? AcknowledgedEpoch = null, string? FailureCode = null);
