/*
 * Checks downloaded social setups and laps against the checksum the service authorized and commits
 * those that decode and pass the lap or setup rules to the local setup library. It can also fetch
 * a shared lap into a temporary file to preview it without saving. ReceivedArtifactSaveService
 * decodes a stream or file through the shared codecs, compares the digest and then passes the
 * validated content to SetupLibraryStore. ReceivedLapPreviewService looks up the publication
 * through the social API and picks the delivery or friends content path with its digest. It
 * downloads into a uniquely named file, decodes frames and tries to delete the file on every exit.
 * Save failures are thrown as exceptions, while preview failures come back as result codes.
 */
using SeldeVel.Shared.Artifacts;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Social;

/// <summary>
/// Each save method checks its identifiers, decodes, compares the digest and only then commits. A
/// decode with no usable artifact returns a result whose SavedCopy is null instead of throwing.
/// </summary>
public sealed class ReceivedArtifactSaveService(SetupLibraryStore setups)
{
    private SetupLibraryStore _setups = setups;

    public async Task<SetupSaveResult> SaveSetupAsync(Guid accountId, string receiverDisplay, Guid deliveryId, string serviceOrigin,
        string expectedDigestSha256, Stream source, CancellationToken cancellationToken = default, SetupLibraryStore.ConfirmedAuthor? author = null)
    {
        // Empty Guids are rejected before anything is read from source.
        if (accountId == Guid.Empty || deliveryId == Guid.Empty)
            throw new ArgumentException("A recipient and delivery are required.");
        // The normalized origin is what gets passed to the commit.
        serviceOrigin = ApiServiceOrigin.Normalize(serviceOrigin);
        SetupArtifactReadResult decoded = await SetupArtifactCodec.ReadAsync(source, cancellationToken).ConfigureAwait(false);
        // The comparison is ordinal, so a hex digest that differs only in letter case is rejected
        // here, while the preview path ignores case.
        if (!string.Equals(decoded.DigestSha256, expectedDigestSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The setup artifact does not match the authorized delivery checksum.");
        // A null Artifact means the bytes matched the checksum but yielded no artifact. The caller
        // gets the read result to inspect, and nothing is written.
        if (decoded.Artifact is null) return new SetupSaveResult(decoded, null);
        // This is the last cancellation check, because the commit call below is not given the
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        SetupLibraryStore.ReceivedSetupCopy copy = await _setups.CommitValidatedReceivedSetupAsync(accountId, receiverDisplay, deliveryId,
            decoded.DigestSha256, decoded.OriginalBytes, decoded.Artifact.Payload, serviceOrigin, author).ConfigureAwait(false);
        return new SetupSaveResult(decoded, copy);
    }

    /// <summary>
    /// Unlike the setup paths, this reads a file already on disk and passes that same path on to
    /// the commit.
    /// </summary>
    public async Task<LapSaveResult> SaveLapAsync(Guid accountId, SetupLibraryStore.SavedLapOrigin origin, Guid sourceId, Guid publicationId,
        Guid authorId, string authorDisplay, string serviceOrigin, string expectedDigestSha256, string downloadedFile,
        Guid? actionId = null, CancellationToken cancellationToken = default)
    {
        if (accountId == Guid.Empty || sourceId == Guid.Empty || publicationId == Guid.Empty || authorId == Guid.Empty)
            throw new ArgumentException("A recipient, source, publication and author are required.");
        // The validator receives the header and every sample through the codec callbacks while the
        // file streams. Its IsNative and Supported flags are read only after Complete.
        var native = new PistaSocialLapContract.ReadValidator();
        LapArtifactReadResult decoded;
        // The read stream is disposed before the digest check, so the file is no longer held open
        // when it is committed.
        await using (var stream = new FileStream(downloadedFile, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            decoded = await LapArtifactCodec.ReadAsync(stream,
                (sample, _) => { native.Sample(sample); return ValueTask.CompletedTask; },
                cancellationToken,
                (lapHeader, _) => { native.Header(lapHeader); return ValueTask.CompletedTask; }).ConfigureAwait(false);
        if (!string.Equals(decoded.DigestSha256, expectedDigestSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The lap artifact does not match the authorized checksum.");
        // An artifact the codec cannot interpret is returned unsaved, and Complete is skipped.
        if (!decoded.CanInterpret) return new LapSaveResult(decoded, null);
        native.Complete(decoded);
        // A native lap the validator does not support is returned unsaved. Non-native laps go on
        // to the generic checks.
        if (native.IsNative && !native.Supported) return new LapSaveResult(decoded, null);

        SeldeVel.Shared.DTOs.LapArtifactHeaderDto header = decoded.Header;
        if (header.Purpose != "social-lap")
            throw new InvalidDataException("Only a social lap can be saved as a lap reference.");
        // An exact identity needs all of these: a simulator id listed in the catalog, car and
        // track ids accepted as library components, and an exact layout. It also needs either a
        // native lap or capture profile "reduced" or "extended". For example, a non-native lap
        // with profile "full" fails even if everything else passes.
        bool exact = SeldeVel.Shared.Setups.SimulatorCatalog.All.Any(simulator => simulator.Id == header.SourceSimulator)
            && SetupArtifactCodec.IsSafeLibraryComponent(header.CarId)
            && SetupArtifactCodec.IsSafeLibraryComponent(header.TrackId)
            && SessionIdentity.IsExactLayout(header.LayoutKind, header.LayoutId)
            && (native.IsNative || header.CaptureProfile is "reduced" or "extended");
        if (!exact)
            throw new InvalidDataException("The lap does not carry an exact identity and capture profile.");
        // lapSummary must be a JSON object with an int32 lapTimeMs above zero, and at least one
        // "sample" record must have been observed. A summary given as an array, or a lapTimeMs of
        // 0, throws.
        if (header.LapSummary.ValueKind != System.Text.Json.JsonValueKind.Object
            || !header.LapSummary.TryGetProperty("lapTimeMs", out var value)
            || !value.TryGetInt32(out int lapTimeMs)
            || lapTimeMs <= 0
            || decoded.ObservedRecordCounts.GetValueOrDefault("sample") <= 0L)
            throw new InvalidDataException("The lap has no lap time or no samples.");
        cancellationToken.ThrowIfCancellationRequested();
        // The setup-snapshot flag is true when at least one setupSnapshot record was seen. A null
        // authorDisplay is stored as an empty string.
        var meta = new SetupLibraryStore.SavedLapMeta(header.SourceSimulator, header.CarId, header.TrackId, header.LayoutKind, header.LayoutId,
            header.ExportId, lapTimeMs, header.CaptureProfile, decoded.ObservedRecordCounts.GetValueOrDefault("setupSnapshot") > 0L,
            authorId, authorDisplay ?? "", publicationId, decoded.Footer.ContentSha256);
        SetupLibraryStore.SavedLapCopy copy = await _setups.CommitValidatedSavedLapAsync(accountId, origin, sourceId, decoded.DigestSha256,
            downloadedFile, meta, serviceOrigin, actionId).ConfigureAwait(false);
        return new LapSaveResult(decoded, copy);
    }

    /// <summary>
    /// This follows SaveSetupAsync but is keyed by publication, takes no service origin and commits
    /// only the payload, without the original bytes.
    /// </summary>
    public async Task<(SetupArtifactReadResult Artifact, SetupLibraryStore.ReceivedFriendsSetupCopy? SavedCopy)> SaveFriendsSetupAsync(
        Guid accountId, string receiverDisplay, Guid publicationId, string expectedDigestSha256, Stream source,
        CancellationToken cancellationToken = default, SetupLibraryStore.ConfirmedAuthor? author = null)
    {
        if (accountId == Guid.Empty || publicationId == Guid.Empty)
            throw new ArgumentException("A recipient and publication are required.");
        SetupArtifactReadResult decoded = await SetupArtifactCodec.ReadAsync(source, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(decoded.DigestSha256, expectedDigestSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The setup artifact does not match the authorized publication checksum.");
        if (decoded.Artifact is null) return (decoded, null);
        cancellationToken.ThrowIfCancellationRequested();
        SetupLibraryStore.ReceivedFriendsSetupCopy copy = await _setups.CommitValidatedFriendsSetupAsync(accountId, receiverDisplay, publicationId,
            decoded.DigestSha256, decoded.Artifact.Payload, author).ConfigureAwait(false);
        return (decoded, copy);
    }

    public sealed record SetupSaveResult(SetupArtifactReadResult Artifact, SetupLibraryStore.ReceivedSetupCopy? SavedCopy);

    public sealed record LapSaveResult(LapArtifactReadResult Artifact, SetupLibraryStore.SavedLapCopy? SavedCopy);
}

/// <summary>
/// Frames and Coverage come from decoding the downloaded lap. LapTimeMs is 0 when the summary has
/// no usable value.
/// </summary>
public sealed record LapPreview(SeldeVel.Shared.DTOs.LapArtifactHeaderDto Header, IReadOnlyList<SeldeVel.Shared.Telemetry.TelemetryFrameSlim> Frames,
    ReferenceChannelCoverage Coverage, int LapTimeMs);

/// <summary>
/// Each preview downloads into its own file under the work directory and removes it before
/// returning, so nothing is kept between calls.
/// </summary>
public sealed class ReceivedLapPreviewService(ISocialLapApi api, string? workDirectory = null)
{
    private ISocialLapApi _api = api;

    /// <summary>
    /// When no directory is given, the default is a fixed folder under the system temp path.
    /// </summary>
    private readonly string _work = workDirectory ?? Path.Combine(Path.GetTempPath(), "seldevel-lap-preview");

    public async Task<SocialSetupResult<LapPreview>> PreviewAsync(SeldeVel.Shared.DTOs.SocialPublicationDto received, CancellationToken cancellationToken = default)
    {
        // The kind on the passed-in DTO only screens the call. The publication is then fetched
        // again, and kind "lap" and state "active" are checked on the fresh copy.
        if (received.Kind != "lap")
            return new SocialSetupResult<LapPreview>(false, null, "NOT_AVAILABLE");
        ChallengeApiResult<SeldeVel.Shared.DTOs.SocialPublicationDto> publicationResult =
            await _api.PublicationAsync(received.Id, cancellationToken).ConfigureAwait(false);
        if (!publicationResult.Success || publicationResult.Data is not { Kind: "lap", State: "active" } publication)
            return new SocialSetupResult<LapPreview>(false, null, Generic(publicationResult.Code));

        string path;
        string digest;
        // The delivery route needs a pending delivery with a non-empty content path that points
        // back at this same publication. Its digest comes from the delivery, while the friends
        // route uses the publication's own path and digest.
        if (publication.AccessVia == "delivery" && publication.DeliveryId is { } deliveryId)
        {
            ChallengeApiResult<SeldeVel.Shared.DTOs.PersonalDeliveryDto> deliveryResult =
                await _api.DeliveryAsync(deliveryId, cancellationToken).ConfigureAwait(false);
            if (!deliveryResult.Success
                || deliveryResult.Data is not { State: SeldeVel.Shared.DTOs.PersonalDeliveryState.Pending } delivery
                || string.IsNullOrEmpty(delivery.ContentPath)
                || delivery.PublicationId != publication.Id)
                return new SocialSetupResult<LapPreview>(false, null, Generic(deliveryResult.Code));
            path = delivery.ContentPath!;
            digest = delivery.DigestSha256;
        }
        else if (publication.AccessVia == "friends" && !string.IsNullOrEmpty(publication.ContentPath))
        {
            path = publication.ContentPath!;
            digest = publication.ArtifactDigestSha256;
        }
        else return new SocialSetupResult<LapPreview>(false, null, "NOT_AVAILABLE");

        Directory.CreateDirectory(_work);
        // The publication id plus a fresh Guid keeps concurrent previews of the same publication
        // from colliding. CreateNew fails rather than overwrite an existing file.
        string file = Path.Combine(_work, $"{publication.Id:N}-{Guid.NewGuid():N}.preview");
        try
        {
            ChallengeDownloadResult download;
            // The write stream is disposed before the file is reopened, because FileShare.None
            // would otherwise block the reading open.
            await using (var destination = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                download = await _api.DownloadSocialLapAsync(path, 16777216L, destination, cancellationToken).ConfigureAwait(false);
            if (!download.Ok) return new SocialSetupResult<LapPreview>(false, null, Generic(download.Code));

            try
            {
                await using var reopen = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
                var opened = await SavedLapReferenceOpener.ReadFramesAsync(reopen, cancellationToken).ConfigureAwait(false);
                if (!opened.Result.CanInterpret) return new SocialSetupResult<LapPreview>(false, null, "UNSUPPORTED_SCHEMA");
                SeldeVel.Shared.DTOs.LapArtifactHeaderDto header = opened.Result.Header;
                // Only headers from this one simulator go through its contract check. Others
                // proceed to the generic checks.
                if (header.SourceSimulator == "pista_motorsport" && !SeldeVel.Shared.Artifacts.PistaSocialLapContract.IsSupportedHeader(header))
                    return new SocialSetupResult<LapPreview>(false, null, "UNSUPPORTED_SCHEMA");
                // The digest comparison ignores case here. A decode that yields zero frames counts
                // as invalid.
                if (!string.Equals(opened.Result.DigestSha256, digest, StringComparison.OrdinalIgnoreCase)
                    || header.Purpose != "social-lap"
                    || opened.Frames.Count == 0)
                    return new SocialSetupResult<LapPreview>(false, null, "INVALID_ARTIFACT");
                // A missing or non-int32 lapTimeMs gives 0 here, whereas the save path throws for
                // the same input.
                int lapTimeMs = header.LapSummary.ValueKind == System.Text.Json.JsonValueKind.Object
                    && header.LapSummary.TryGetProperty("lapTimeMs", out var value)
                    && value.TryGetInt32(out int parsed) ? parsed : 0;
                return new SocialSetupResult<LapPreview>(true, new LapPreview(header, opened.Frames, ReferenceChannelCoverage.Evaluate(header, opened.Counts, opened.Frames.Count), lapTimeMs), null);
            }
            catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
            { return new SocialSetupResult<LapPreview>(false, null, "INVALID_ARTIFACT"); }
        }
        finally
        {
            // Cleanup errors are swallowed so that a locked or protected temp file does not
            // replace the result already chosen.
            try { if (File.Exists(file)) File.Delete(file); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Four codes pass through unchanged, and every other code, e.g. "FORBIDDEN", becomes
    /// NOT_AVAILABLE.
    /// </summary>
    private static string Generic(string code) =>
        code is "NETWORK_ERROR" or "UNAUTHENTICATED" or "INVALID_RESPONSE" or "TOO_LARGE"
            ? code : "NOT_AVAILABLE";
}
