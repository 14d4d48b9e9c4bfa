/*
 * Lists shared setup publications, downloads their artifacts into memory under a fixed size cap,
 * and either decodes them into previews or hands them to the saver for local storage. OpenAsync
 * looks up a publication and passes its content path and expected digest to DownloadPreviewAsync,
 * which hashes the bytes before decoding. The two save methods check the publication, and for
 * direct saves its pending delivery, before downloading. The static helpers turn previews into
 * snapshots and diff them against local versions. Every failure is returned as a result code, not
 * thrown.
 */
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Artifacts;
using System.Security.Cryptography;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Social;

public sealed class SocialSetupReferenceService
{
    /// <summary>
    /// 1024 × 1024 bytes, passed as the limit to every DownloadSocialAsync call here.
    /// </summary>
    private const long MaxDownloadBytes = 1048576L;
    /// <summary>
    /// Payloads with this simulator id are read by PistaSetupArtifact instead of from Summary or
    /// Sections.
    /// </summary>
    private const string PistaSimulatorId = "pista_motorsport";

    private ISocialSetupApi _api;
    private ReceivedArtifactSaveService _saver;
    public SocialSetupReferenceService(ISocialSetupApi api, ReceivedArtifactSaveService saver) { _api = api; _saver = saver; }
    /// <summary>
    /// The page size is fixed at 50, and the cursor is passed through unchanged.
    /// </summary>
    public Task<ChallengeApiResult<SocialPublicationPageDto>> ListAsync(string section, string? cursor = null, CancellationToken cancellationToken = default) =>
        _api.PublicationsAsync(section, cursor, 50, cancellationToken);
    public async Task<SocialSetupResult<SocialSetupPreview>> OpenAsync(Guid publicationId, CancellationToken cancellationToken = default)
    {
        var publication = await _api.PublicationAsync(publicationId, cancellationToken).ConfigureAwait(false);
        // A successful call whose data is null or has an empty ContentPath still fails here, with
        // its code narrowed by Generic.
        if (!publication.Success || publication.Data is not { ContentPath.Length: > 0 } detail) return new(false, null, Generic(publication.Code));
        return await DownloadPreviewAsync(detail, detail.ContentPath, detail.ArtifactDigestSha256, cancellationToken).ConfigureAwait(false);
    }
    public async Task<SocialSetupResult<SavedSocialSetup>> SaveDirectAsync(Guid accountId, string receiverDisplay, Guid publicationId, Guid deliveryId, string serviceOrigin, CancellationToken cancellationToken = default, SetupLibraryStore.ConfirmedAuthor? author = null)
    {
        // Empty ids are rejected before any network call.
        if (accountId == Guid.Empty || publicationId == Guid.Empty || deliveryId == Guid.Empty) return new(false, null, "INVALID_REQUEST");
        var publication = await _api.PublicationAsync(publicationId, cancellationToken).ConfigureAwait(false);
        // The publication must name this exact delivery; null data compares as null and fails the
        // check.
        if (!publication.Success || publication.Data?.DeliveryId != deliveryId) return new(false, null, Generic(publication.Code));
        var delivery = await _api.DeliveryAsync(deliveryId, cancellationToken).ConfigureAwait(false);
        // The delivery is checked against the publication in the other direction too: it must be
        // Pending, have a content path and point back to publicationId.
        if (!delivery.Success || delivery.Data is not { State: PersonalDeliveryState.Pending, ContentPath.Length: > 0 } active || active.PublicationId != publicationId) return new(false, null, Generic(delivery.Code));
        using var bytes = new MemoryStream();
        var download = await _api.DownloadSocialAsync(active.ContentPath, MaxDownloadBytes, bytes, cancellationToken).ConfigureAwait(false);
        if (!download.Ok) return new(false, null, Generic(download.Code));
        // The download leaves the stream at its end, so it is rewound before the saver reads it.
        bytes.Position = 0;
        try
        {
            // The digest handed over comes from the delivery, not the publication.
            var copy = (await _saver.SaveSetupAsync(accountId, receiverDisplay, deliveryId, serviceOrigin, active.DigestSha256, bytes, cancellationToken, author).ConfigureAwait(false)).SavedCopy;
            // A null saved copy is reported as UNSUPPORTED_SCHEMA. The flag in the result is true
            // here and false in SaveFriendsAsync.
            return copy == null ? new(false, null, "UNSUPPORTED_SCHEMA") : new(true, new(copy.LocalSavedCopyId, copy.VersionId, true), null);
        }
        catch (InvalidDataException) { return new(false, null, "INVALID_ARTIFACT"); }
        catch (InvalidOperationException) { return new(false, null, "STATE_CONFLICT"); }
    }
    public async Task<SocialSetupResult<SavedSocialSetup>> SaveFriendsAsync(Guid accountId, string receiverDisplay, Guid publicationId, CancellationToken cancellationToken = default, SetupLibraryStore.ConfirmedAuthor? author = null)
    {
        if (accountId == Guid.Empty || publicationId == Guid.Empty) return new(false, null, "INVALID_REQUEST");
        var publication = await _api.PublicationAsync(publicationId, cancellationToken).ConfigureAwait(false);
        // Only publications whose AccessVia is exactly "friends" can be saved this way.
        if (!publication.Success || publication.Data is not { AccessVia: "friends", ContentPath.Length: > 0 } shared) return new(false, null, Generic(publication.Code));
        using var bytes = new MemoryStream();
        var download = await _api.DownloadSocialAsync(shared.ContentPath, MaxDownloadBytes, bytes, cancellationToken).ConfigureAwait(false);
        if (!download.Ok) return new(false, null, Generic(download.Code));
        bytes.Position = 0;
        try
        {
            // Unlike the direct path, this passes the publication id and the publication's own
            // digest.
            var copy = (await _saver.SaveFriendsSetupAsync(accountId, receiverDisplay, publicationId, shared.ArtifactDigestSha256, bytes, cancellationToken, author).ConfigureAwait(false)).Item2;
            return copy == null ? new(false, null, "UNSUPPORTED_SCHEMA") : new(true, new(copy.LocalSavedCopyId, copy.VersionId, false), null);
        }
        catch (InvalidDataException) { return new(false, null, "INVALID_ARTIFACT"); }
        catch (InvalidOperationException) { return new(false, null, "STATE_CONFLICT"); }
    }
    /// <summary>
    /// A publication counts as saved if its id is known, or if it carries a delivery id that is
    /// known.
    /// </summary>
    public static bool IsSaved(SocialPublicationDto publication, SetupLibraryStore.SavedReceivedSetupKeys keys) =>
        keys.Publications.Contains(publication.Id) || (publication.DeliveryId is { } d && keys.Deliveries.Contains(d));
    public static IReadOnlyList<SetupDiffRow> Compare(SocialSetupPreview preview, SetupVersionDto local) =>
        SetupDiffService.Diff(SnapshotOf(preview), local.Snapshot);
    /// <summary>
    /// A null adapter yields a null document.
    /// </summary>
    public static SeldeVel.Shared.Setups.SetupDocument? ToDocument(SocialSetupPreview preview, SeldeVel.Shared.Setups.ISetupGarageAdapter? adapter) =>
        adapter?.ToDocument(SnapshotOf(preview), preview.Artifact.Payload.CarId);
    public static IReadOnlyList<SetupDiffRow> CompareNamed(SocialSetupPreview preview, SetupVersionDto local, SeldeVel.Shared.Setups.ISetupGarageAdapter? adapter)
    {
        // When the version's snapshot has no RawText, it takes the version's RawText, so the raw
        // text can still be compared.
        var right = local.Snapshot; if (string.IsNullOrEmpty(right.RawText)) right.RawText = local.RawText;
        return CompareSnapshots(SnapshotOf(preview), right, preview.Artifact.Payload.CarId, adapter);
    }
    public static IReadOnlyList<SetupDiffRow> CompareSnapshots(SetupSnapshot left, SetupSnapshot right, string carId, SeldeVel.Shared.Setups.ISetupGarageAdapter? adapter)
    {
        // Without an adapter, the diff runs over raw sections. With one, both sides become
        // documents for the preview's car, and each row's Label and FieldId become Section and
        // Key.
        if (adapter == null) return SetupDiffService.Diff(left, right);
        return SeldeVel.Shared.Setups.SetupDocumentDiff.Diff(adapter.ToDocument(left, carId), adapter.ToDocument(right, carId))
            .Select(row => new SetupDiffRow { Section = row.Label, Corner = row.Corner, Key = row.FieldId, LeftValue = row.LeftValue, RightValue = row.RightValue })
            .ToList();
    }
    public static SetupSnapshot SnapshotOf(SocialSetupPreview preview) => SnapshotOf(preview.Artifact);
    public static SetupSnapshot SnapshotOf(SetupArtifactDto artifact)
    {
        var payload = artifact.Payload; if (payload.SimulatorId == PistaSimulatorId) return PistaSetupArtifact.ReadSnapshot(payload);
        // Summary wins over Sections. Whichever snapshot is used gets the payload's RawText if its
        // own is empty.
        var snapshot = payload.Summary ?? new SetupSnapshot { Sections = payload.Sections }; if (string.IsNullOrEmpty(snapshot.RawText)) snapshot.RawText = payload.RawText;
        return snapshot;
    }
    private async Task<SocialSetupResult<SocialSetupPreview>> DownloadPreviewAsync(SocialPublicationDto publication, string path, string expectedDigest, CancellationToken cancellationToken)
    {
        using var bytes = new MemoryStream();
        var download = await _api.DownloadSocialAsync(path, MaxDownloadBytes, bytes, cancellationToken).ConfigureAwait(false);
        if (!download.Ok) return new(false, null, Generic(download.Code));
        // The hash is lowercase hex over the whole buffer and the check is ordinal. An uppercase
        // expected digest therefore gives DIGEST_MISMATCH even when the bytes match.
        var digest = Convert.ToHexString(SHA256.HashData(bytes.ToArray())).ToLowerInvariant();
        if (!string.Equals(digest, expectedDigest, StringComparison.Ordinal)) return new(false, null, "DIGEST_MISMATCH");
        // The buffer is rewound after hashing so the codec reads from the start.
        bytes.Position = 0;
        try
        {
            var result = await SetupArtifactCodec.ReadAsync(bytes, cancellationToken).ConfigureAwait(false);
            var artifact = result.Artifact;
            // A null artifact and any format other than "mpw-setup-v1" both give
            // UNSUPPORTED_SCHEMA.
            return artifact?.Format == "mpw-setup-v1"
                ? new(true, new(publication, artifact, result.OriginalBytes, result.DigestSha256), null)
                : new(false, null, "UNSUPPORTED_SCHEMA");
        }
        catch (InvalidDataException) { return new(false, null, "INVALID_ARTIFACT"); }
    }
    /// <summary>
    /// Four codes pass through unchanged; any other code, or null, becomes NOT_AVAILABLE. For
    /// example, "TOO_LARGE" stays as it is, while "FORBIDDEN" becomes NOT_AVAILABLE.
    /// </summary>
    private static string Generic(string? code) => code is "NETWORK_ERROR" or "UNAUTHENTICATED" or "INVALID_RESPONSE" or "TOO_LARGE" ? code! : "NOT_AVAILABLE";
}
