using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;
using System.Security.Cryptography;
using System.Text;

namespace SeldeVel.Client.Services.Social;

/// <summary>
/// Shares one telemetry lap as a linked publication. An existing publication for the same lap and
/// export id is reshared or extended rather than created again. Export files are written under the
/// work directory and deleted on every exit.
/// </summary>
public sealed class LapSharingService(ISocialLapApi api, string? workDirectory = null)
{
    private ISocialLapApi _api = api;
    private readonly string _work = workDirectory ?? Path.Combine(Path.GetTempPath(), "seldevel-social-laps");
    public Task<ChallengeApiResult<LapShareOutcome>> ShareAsync(SocialLapSource lap, bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds, long sourceEpoch = 0, Guid? chosenSetupEntryId = null, IReadOnlyCollection<Guid>? regrantRecipientIds = null, CancellationToken cancellationToken = default) =>
        ShareAsync(lap.SessionId, lap.SequenceIndex, lap.LapNumber, _ => Task.FromResult<SocialLapSource?>(lap), friendsAudienceEnabled, recipientIds, sourceEpoch, chosenSetupEntryId,regrantRecipientIds,cancellationToken);
    public async Task<ChallengeApiResult<LapShareOutcome>> ShareAsync(
        Guid sessionId, int sequenceIndex, int lapNumber, Func<CancellationToken, Task<SocialLapSource?>> loadLap,
        bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds, long sourceEpoch = 0, Guid? chosenSetupEntryId = null,
        IReadOnlyCollection<Guid>? regrantRecipientIds = null,
        CancellationToken cancellationToken = default)
    {
        // Rejects bad input before any I/O. An empty recipient list is allowed only when the
        // friends audience is on, and ids must be non-empty and distinct.
        if (sessionId == Guid.Empty || sequenceIndex < 0 || lapNumber < 0 || sourceEpoch < 0 ||
            (!friendsAudienceEnabled && recipientIds.Count == 0) || recipientIds.Any(id => id == Guid.Empty) ||
            recipientIds.Distinct().Count() != recipientIds.Count)
        {
            return new(false, null, "INVALID_REQUEST");
        }

        // The read handle is disposed only when the method returns, so it stays held across every
        // network call below. Null means the session is gone.
        using var read = await new SessionLifecycleStore().TryAcquireReadAsync(sessionId, cancellationToken).ConfigureAwait(false);
        if (read is null)
        {
            return new(false, null, "SESSION_DELETED");
        }
        // The export id is the archive's own: one telemetry lap, one capture, one export id.
        var lapId = SocialLapExporter.LapSourceId(sessionId, sequenceIndex, lapNumber);
        var exportId = SocialLapExporter.ExportIdFor(lapId);
        var existing = await FindOwnPublicationAsync(lapId, exportId, cancellationToken).ConfigureAwait(false);
        if (!existing.Success)
        {
            return new(false, null, existing.Code);
        }

        // Resolve the open publication first: a model that was
        // already shared is re-addressed, never re-created, and it must work offline too —
        // the export it references already lives on the server, so no recording is needed.
        var active = existing.Data;
        // Only a versioned active publication is tried as a reshare first. The expected version
        // passed is RowVersion - 1, e.g. 3 gives 2.
        if (active is not null && active.State == "active" && active.RowVersion > 1)
        {
            var reshared = await _api.ResharePublicationAsync(
                active.Id, sourceEpoch, friendsAudienceEnabled, recipientIds,
                active.RowVersion - 1,
                ReshareKey(active.Id, active.RowVersion - 1, friendsAudienceEnabled, recipientIds, sourceEpoch),
                null, cancellationToken).ConfigureAwait(false);
            if (reshared.Success)
            {
                return await ResharedOutcomeAsync(active, exportId, cancellationToken).ConfigureAwait(false);
            }

            // VERSION_CONFLICT is not an exception: a concurrent grant or another
            // tab moved the record, so re-read it and continue there. The artifact is still
            // there, so a full re-publish would recreate what already exists.
            if (reshared.Code is not ("VERSION_CONFLICT" or "STATE_CONFLICT" or "NOT_FOUND"
                or "IDEMPOTENCY_CONFLICT" or "ARTIFACT_UNAVAILABLE"))
            {
                return new(false, null, reshared.Code);
            }
            // After the re-read, the publication falls through to the state branches below.
            existing = await FindOwnPublicationAsync(lapId, exportId, cancellationToken).ConfigureAwait(false);
            if (!existing.Success)
            {
                return new(false, null, existing.Code);
            }
        }

        // A previously withdrawn (or source-deleted) publication must not be
        // re-reserved for the same lap: the recorded withdrawal would poison every
        // future reservation for this lap.
        if (existing.Data?.State is "withdrawn" or "source_deleted")
        {
            return await ReshareAsync(
                existing.Data, exportId, loadLap, friendsAudienceEnabled, recipientIds, sourceEpoch, chosenSetupEntryId, cancellationToken).ConfigureAwait(false);
        }
        // An already open publication is extended in place: no second publication
        // row and no wasted artifact import.
        if (existing.Data is not null && existing.Data.State is "active" or "delivery_completed")
        {
            return await ExtendAsync(existing.Data, exportId, friendsAudienceEnabled, recipientIds, regrantRecipientIds, cancellationToken).ConfigureAwait(false);
        }

        // The lap rows are loaded only when a new publication is needed; the reshare and extend
        // paths never read them.
        var lap = await loadLap(cancellationToken).ConfigureAwait(false);
        if (lap is null)
        {
            return new(false, null, "LAP_UNAVAILABLE");
        }
        // The loaded lap must be the requested one; otherwise the request is treated as invalid.
        if (lap.LapTimeMs <= 0 || lap.Rows.Count == 0 || lap.SessionId != sessionId ||
            lap.SequenceIndex != sequenceIndex || lap.LapNumber != lapNumber)
        {
            return new(false, null, "INVALID_REQUEST");
        }

        var prepared = Prepare(lap, chosenSetupEntryId);
        if (prepared.Code is not null)
        {
            return new(false, null, prepared.Code);
        }

        // The new Guid in the file name keeps two concurrent shares of the same export from
        // writing one file.
        var path = TemporaryPath(exportId);
        try
        {
            var (exported, exportCode) = await ExportAsync(lap, prepared, lapId, path, cancellationToken).ConfigureAwait(false);
            if (exportCode is not null)
            {
                return new(false, null, exportCode);
            }
            // The reservation key depends only on the export id, so retrying the same lap repeats
            // the same reservation request.
            var (artifactId, artifactCode) = await ReserveAndUploadAsync(exported!, path, $"lap-artifact-{exportId:N}", cancellationToken).ConfigureAwait(false);
            if (artifactCode is not null)
            {
                return new(false, null, artifactCode);
            }
            // Key = export id plus a 16-hex-char audience hash. Recipients are sorted first, so
            // [b,a] and [a,b] give one key, while a change in audience or epoch gives a new one.
            var key = $"lap-publication-{exportId:N}-{ShortHash(AudienceIdentity(friendsAudienceEnabled, recipientIds, sourceEpoch))}";
            var create = await _api.CreateLinkedLapPublicationAsync(
                new SocialSessionLap(sessionId, sequenceIndex, lapNumber), lapId, exportId,
                sourceEpoch, exported!.ContentSha256, artifactId, friendsAudienceEnabled, recipientIds, key, cancellationToken).ConfigureAwait(false);
            if (!create.Success || create.Data is null)
            {
                return new(false, null, create.Code);
            }
            return new(true, new LapShareOutcome(
                create.Data, exportId, prepared.Context.CaptureProfile, exported.SetupIncluded,
                exported.CoverageGaps, false, false, 0, false), null);
        }
        finally
        {
            Cleanup(path);
        }
    }

    private async Task<ChallengeApiResult<LapShareOutcome>> ReshareAsync(
        SocialPublicationDto found, Guid exportId, Func<CancellationToken, Task<SocialLapSource?>> loadLap,
        bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds, long sourceEpoch, Guid? chosenSetupEntryId,
        CancellationToken cancellationToken)
    {
        // The ledger re-adds an existing withdrawn recipient row in place,
        // and crypto_shreds nulls the artifact bytes without clearing artifact_id. The
        // publication's own ReplacementArtifactId (optional) carries a fresh artifact.
        var key = ReshareKey(found.Id, found.RowVersion, friendsAudienceEnabled, recipientIds, sourceEpoch);
        // The first attempt sends no replacement artifact.
        var reshared = await _api.ResharePublicationAsync(
            found.Id, sourceEpoch, friendsAudienceEnabled, recipientIds, found.RowVersion, key, null, cancellationToken).ConfigureAwait(false);
        // Exactly one packaging retry, and only in the targeted case where the record still exists
        // but its artifact is gone: resharing is never a general publication-recovery path.
        if (reshared is { Success: false, Code: "ARTIFACT_UNAVAILABLE" })
        {
            var (replacement, replaceCode) = await PutBytesBackAsync(found, exportId, loadLap, chosenSetupEntryId, cancellationToken).ConfigureAwait(false);
            if (replaceCode is not null)
            {
                return new(false, null, replaceCode);
            }
            // The retry keeps the same idempotency key and adds only the replacement artifact id.
            reshared = await _api.ResharePublicationAsync(
                found.Id, sourceEpoch, friendsAudienceEnabled, recipientIds, found.RowVersion, key, replacement, cancellationToken).ConfigureAwait(false);
        }
        if (!reshared.Success)
        {
            return new(false, null, reshared.Code);
        }
        // When the refresh read fails, the state returned by the reshare (or "active") stands in.
        return await ResharedOutcomeAsync(found, exportId, cancellationToken, state: reshared.Data?.State).ConfigureAwait(false);
    }

    /// <summary>The lap's own open publication, read outside the context — for the selection model and the per-row standing marks.</summary>
    public Task<ChallengeApiResult<SocialPublicationDto?>> FindSharedAsync(
        Guid sessionId, int sequenceIndex, int lapNumber, CancellationToken cancellationToken = default)
    {
        var lapId = SocialLapExporter.LapSourceId(sessionId, sequenceIndex, lapNumber);
        return FindOwnPublicationAsync(lapId, SocialLapExporter.ExportIdFor(lapId), cancellationToken);
    }

    /// <summary>The single serialization boundary from recipient statuses to control standing.</summary>
    public static IReadOnlyDictionary<Guid, LapRecipientStanding> StandingOf(SocialPublicationDto publication) =>
        (publication.Deliveries ?? Array.Empty<PersonalDeliveryDto>())
        .GroupBy(delivery => delivery.RecipientId)
        .ToDictionary(group => group.Key, group => group.OrderByDescending(delivery => delivery.DeliveryGeneration).First().State switch
        {
            PersonalDeliveryState.Revoked => LapRecipientStanding.Revoked,
            PersonalDeliveryState.Pending or PersonalDeliveryState.Saved
                => LapRecipientStanding.HasIt,
            _ => LapRecipientStanding.CanSend,
        });

    private async Task<ChallengeApiResult<LapShareOutcome>> ExtendAsync(
        SocialPublicationDto open, Guid exportId, bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds,
        IReadOnlyCollection<Guid>? regrantRecipientIds, CancellationToken cancellationToken)
    {
        var version = open.RowVersion;
        // Widening is a distinct consent from first sharing: already-reached friends
        // become implicit additional recipients the moment the switch flips.
        var widened = false;
        if (friendsAudienceEnabled && !open.FriendsAudienceEnabled)
        {
            var flipped = await _api.ChangeAudienceAsync(open.Id, true, version, $"lap-audience-{open.Id:N}-{version}", cancellationToken).ConfigureAwait(false);
            if (!flipped.Success)
            {
                return new(false, null, flipped.Code);
            }
            // The flip bumps exactly one version; the returned DTO names it.
            version = flipped.Data?.Version is > 0 and var returned ? returned : version + 1;
            widened = true;
        }
        // An active recipient is skipped, never re-granted: a recovery-case conflict
        // voids the whole batch (session/lap context rules), and two concurrent opens
        // making the same silent re-share is harmless by that same rule.
        var standing = StandingOf(open);
        // A regrant needs both the caller's explicit regrant list and a current Revoked standing;
        // an id in only one of them is not regranted.
        var regrants = recipientIds.Where(id =>
            regrantRecipientIds is not null && regrantRecipientIds.Contains(id) && standing.TryGetValue(id, out var s) && s == LapRecipientStanding.Revoked).ToHashSet();
        // Sent are unknown ids, NotOffered or CanSend ids, and regrants. HasIt and non-regranted
        // Revoked ids are dropped.
        var toSend = recipientIds.Where(id => !standing.TryGetValue(id, out var s) || s is LapRecipientStanding.NotOffered or LapRecipientStanding.CanSend || regrants.Contains(id)).ToList();
        // With nothing to send, no grant call is made; the result is still success with a count of
        // 0.
        if (toSend.Count > 0)
        {
            // The flag covers the whole batch: a single regrant marks every id in the grant as
            // previously revoked.
            var previouslyRevoked = regrants.Count > 0;
            // The key covers the version, the sorted ids and the regrant suffix, so a regrant
            // never reuses a plain grant's key.
            var key = $"lap-grant-{open.Id:N}-{version}-{ShortHash(string.Join(",", toSend.OrderBy(id => id).Select(id => id.ToString("N"))) + (previouslyRevoked ? ":regrant" : ""))}";
            var grant = await _api.GrantRecipientsAsync(open.Id, toSend, previouslyRevoked, version, key, cancellationToken).ConfigureAwait(false);
            if (!grant.Success)
            {
                return new(false, null, grant.Code);
            }
        }
        var refreshed = await _api.PublicationAsync(open.Id, cancellationToken).ConfigureAwait(false);
        // The context re-selects the pair after the share; without the read-back it
        // cleared its standing ledger, and the reader showed a fresh recipient as
        // "no share key" until a manual refresh.
        var current = refreshed is { Success: true, Data: not null } ? refreshed.Data : open;
        return new(true, new LapShareOutcome(current, exportId, "", false, Array.Empty<string>(), false, true, toSend.Count, widened), null);
    }

    private async Task<ChallengeApiResult<LapShareOutcome>> ResharedOutcomeAsync(SocialPublicationDto previous, Guid exportId, CancellationToken cancellationToken, string? state = null)
    {
        var refreshed = await _api.PublicationAsync(previous.Id, cancellationToken).ConfigureAwait(false);
        // The version bump closes the open record: the client must never
        // keep treating the old one as its current share.
        var current = refreshed is { Success: true, Data: not null } ? refreshed.Data : previous with { State = state ?? "active" };
        return new(true, new LapShareOutcome(current, exportId, "", false, Array.Empty<string>(), true, false, 0, false), null);
    }

    /// <summary>
    /// Rebuilds the same artifact bytes for a publication whose artifact is unavailable. Every
    /// failure before reserving becomes REPLACEMENT_UNAVAILABLE.
    /// </summary>
    private async Task<(Guid? ArtifactId, string? Code)> PutBytesBackAsync(
        SocialPublicationDto found, Guid exportId, Func<CancellationToken, Task<SocialLapSource?>> loadLap,
        Guid? chosenSetupEntryId, CancellationToken cancellationToken)
    {
        var lap = await loadLap(cancellationToken).ConfigureAwait(false);
        // Any mismatch is REPLACEMENT_UNAVAILABLE — the reshare aborts with it, never
        // as a generic failure, and never reserves or uploads.
        if (lap is null)
        {
            return (null, "REPLACEMENT_UNAVAILABLE");
        }
        var lapId = SocialLapExporter.LapSourceId(lap.SessionId, lap.SequenceIndex, lap.LapNumber);
        // The reloaded lap must carry the publication's own source id and real content.
        if (lapId != found.SourceLocalId || lap.LapTimeMs <= 0 || lap.Rows.Count == 0)
        {
            return (null, "REPLACEMENT_UNAVAILABLE");
        }
        var prepared = Prepare(lap, chosenSetupEntryId);
        if (prepared.Code is not null)
        {
            return (null, "REPLACEMENT_UNAVAILABLE");
        }
        var path = TemporaryPath(exportId);
        try
        {
            var (exported, exportCode) = await ExportAsync(lap, prepared, lapId, path, cancellationToken).ConfigureAwait(false);
            if (exportCode is not null)
            {
                return (null, "REPLACEMENT_UNAVAILABLE");
            }
            // The override is for losing bytes, not for moving to a different lap —
            // a digest mismatch is a different share, not a recovery.
            if (!string.Equals(exported!.DigestSha256, found.ArtifactDigestSha256, StringComparison.Ordinal) ||
                !string.Equals(exported.ContentSha256, found.SourceDigest, StringComparison.Ordinal))
            {
                return (null, "ARTIFACT_DIGEST_CHANGED");
            }
            // The "-reshare-{RowVersion}" suffix keeps this reservation key apart from the first
            // share's key and from earlier reshares.
            var (artifactId, artifactCode) = await ReserveAndUploadAsync(
                exported, path, $"lap-artifact-{exportId:N}-reshare-{found.RowVersion}", cancellationToken).ConfigureAwait(false);
            return artifactCode is not null ? (null, artifactCode) : (artifactId, null);
        }
        finally
        {
            Cleanup(path);
        }
    }

    /// <summary>
    /// Checks identity and simulator support and picks the setup. Context and Setup are null-forced
    /// whenever Code is set.
    /// </summary>
    private static Prepared Prepare(SocialLapSource lap, Guid? chosenSetupEntryId)
    {
        var context = lap.Context;
        if (!SetupArtifactCodec.IsSafeLibraryComponent(context.CarId) ||
            !SetupArtifactCodec.IsSafeLibraryComponent(context.TrackId) ||
            !SessionIdentity.IsExactLayout(context.LayoutKind, context.LayoutId))
        {
            return new(null!, null!, "IDENTITY_UNAVAILABLE");
        }
        // Pista laps are gated by the capture contract and carry no setup.
        if (context.SourceSimulator == "pista_motorsport")
        {
            if (!PistaSocialLapContract.IsSupportedCapture(
                    context.CaptureProfile, context.CaptureSchema, context.ContentFingerprints, context.SoftwareVersions))
            {
                return new(null!, null!, "INVALID_LAP");
            }
            return new(context, null!, null);
        }
        if (context.SourceSimulator != "assetto_corsa")
        {
            return new(null!, null!, "UNSUPPORTED_SIMULATOR");
        }
        // Only Assetto Corsa laps reach setup selection.
        var (setup, setupCode) = SelectSetup(lap.Setups, chosenSetupEntryId);
        if (setupCode is not null)
        {
            // Setup is optional for a lap, but never silently dropped: the viewer
            // sees the omission as a named coverage gap.
            context = context with { CoverageGaps = [..context.CoverageGaps, setupCode] };
        }
        return new(context, setup!, null);
    }

    private async Task<(ExportedSocialLap? Exported, string? Code)> ExportAsync(
        SocialLapSource lap, Prepared prepared, Guid lapId, string path, CancellationToken cancellationToken)
    {
        // The working directory lives under the per-user temp root, which a fresh
        // Windows profile always has - the first share before any roster load.
        Directory.CreateDirectory(_work);
        try
        {
            return (await SocialLapExporter.ExportAsync(
                lap.Rows, prepared.Context, prepared.Setup, lapId, lap.LapTimeMs, path,
                cancellationToken).ConfigureAwait(false), null);
        }
        catch (InvalidDataException ex)
        {
            // The three size messages collapse to ARTIFACT_TOO_LARGE; any other data error is
            // reported as INVALID_LAP.
            return (null, ex.Message is "ARTIFACT_TOO_LARGE" or "ARTIFACT_DECODED_TOO_LARGE" or "TOO_MANY_SAMPLES"
                ? "ARTIFACT_TOO_LARGE" : "INVALID_LAP");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return (null, "INVALID_LAP");
        }
    }

    private async Task<(Guid ArtifactId, string? Code)> ReserveAndUploadAsync(
        ExportedSocialLap exported, string path, string reserveBase, CancellationToken cancellationToken)
    {
        var idempotencyKey = reserveBase;
        ChallengeApiResult<ArtifactReservationDto> reservation;
        while (true)
        {
            // Deterministic reservations expire without an upload; retry the identical
            // request with a fresh-window key so an old expired reservation cannot be
            // reused — the server replays the Expired status and the bytes are gone.
            reservation = await _api.ReserveSocialLapArtifactAsync(
                exported.DigestSha256, exported.SizeBytes, idempotencyKey, cancellationToken).ConfigureAwait(false);
            if (!reservation.Success || reservation.Data is null)
            {
                return (Guid.Empty, reservation.Code);
            }
            // At most two reservation calls are made. The first expired reply retries with
            // "{base}-{reservationId}", and whatever that second call returns is accepted, expired
            // or not.
            if (reservation.Data.ExpiresAtUtc > DateTimeOffset.UtcNow || idempotencyKey != reserveBase)
            {
                break;
            }
            idempotencyKey = $"{reserveBase}-{reservation.Data.ReservationId:N}";
        }
        // The server's reservation must echo the exported digest and size exactly.
        if (!string.Equals(reservation.Data.DigestSha256, exported.DigestSha256, StringComparison.Ordinal) ||
            reservation.Data.SizeBytes != exported.SizeBytes)
        {
            return (Guid.Empty, "ARTIFACT_MISMATCH");
        }
        ChallengeApiResult<ArtifactUploadDto> uploaded;
        await using (var content = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            uploaded = await _api.UploadSocialLapArtifactAsync(reservation.Data.ArtifactId, content, exported.SizeBytes, cancellationToken).ConfigureAwait(false);
        }
        if (!uploaded.Success || uploaded.Data is null)
        {
            return (Guid.Empty, uploaded.Code);
        }
        // The upload counts only when the artifact is READY and its digest matches the export.
        if (uploaded.Data.State != "READY" || uploaded.Data.DigestSha256 != exported.DigestSha256)
        {
            return (Guid.Empty, "ARTIFACT_MISMATCH");
        }
        return (uploaded.Data.ArtifactId, null);
    }
    /// <summary>
    /// Scans the "sent" list 100 items at a time until the cursor is null. The first item whose
    /// kind, lap id and export id all match is returned.
    /// </summary>
    private async Task<ChallengeApiResult<SocialPublicationDto?>> FindOwnPublicationAsync(Guid lapId, Guid exportId, CancellationToken cancellationToken)
    {
        string? cursor = null;
        do
        {
            var page = await _api.LapPublicationsAsync("sent", cursor, 100, cancellationToken).ConfigureAwait(false);
            if (page.Code == "NOT_FOUND")
            {
                return new(true, null, null); // Older backend: the non-breaking endpoint is absent.
            }
            if (!page.Success || page.Data is null)
            {
                return new(false, null, page.Code);
            }
            var found = page.Data.Items.FirstOrDefault(item => item.Kind == "lap" && item.SourceLocalId == lapId && item.SourceVersionId == exportId);
            if (found is not null)
            {
                return new(true, found, null);
            }
            cursor = page.Data.NextCursor;
        } while (cursor is not null);
        return new(true, null, null);
    }

    /// <summary>
    /// Files are named "{exportId}-{random}.mpwlap" under the work directory.
    /// </summary>
    private string TemporaryPath(Guid exportId) => Path.Combine(_work, $"{exportId:N}-{Guid.NewGuid():N}.mpwlap");

    /// <summary>
    /// Cleanup is best effort: IO and permission errors are swallowed so they never replace the
    /// share's own result. The ".partial" sibling is removed too.
    /// </summary>
    private static void Cleanup(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        try { if (File.Exists(path + ".partial")) File.Delete(path + ".partial"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// An epoch of 0 is left out of the identity, e.g. "True:a,b" versus "True:a,b:7" for epoch 7.
    /// </summary>
    private static string AudienceIdentity(bool friendsAudienceEnabled, IReadOnlyList<Guid> recipientIds, long sourceEpoch)
    {
        var body = string.Join(",", recipientIds.OrderBy(id => id).Select(id => id.ToString("N")));
        return sourceEpoch == 0 ? $"{friendsAudienceEnabled}:{body}" : $"{friendsAudienceEnabled}:{body}:{sourceEpoch}";
    }

    /// <summary>
    /// Unlike AudienceIdentity, this always includes the epoch, even when it is 0.
    /// </summary>
    private static string ReshareKey(Guid publicationId, long expectedVersion, bool friendsAudienceEnabled,
        IReadOnlyList<Guid> recipientIds, long sourceEpoch) =>
        $"lap-reshare-{publicationId:N}-{expectedVersion}-{ShortHash($"{friendsAudienceEnabled}:{string.Join(",", recipientIds.OrderBy(id => id).Select(id => id.ToString("N")))}:{sourceEpoch}")}";

    /// <summary>
    /// Only entries with a snapshot count. An explicit choice must match one of them; with no
    /// choice, exactly one capture is needed. Zero captures gives setup_unavailable, and several
    /// give setup_ambiguous.
    /// </summary>
    public static (SocialLapSetup? Setup, string? Code) SelectSetup(IReadOnlyList<SessionSetupEntry> entries, Guid? chosen = null)
    {
        var captures = entries.Where(entry => entry.Snapshot is not null).ToList();
        SessionSetupEntry? selected;
        if (chosen is { } chosenId)
        {
            // An explicit choice is exclusive: the captured value or nothing.
            selected = captures.FirstOrDefault(entry => entry.Id == chosenId);
        }
        else if (captures.Count == 1)
        {
            selected = captures[0];
        }
        else
        {
            return (null, captures.Count == 0 ? "setup_unavailable" : "setup_ambiguous");
        }
        // Raw-byte snapshots and snapshots with no values are reported as unavailable rather than
        // shared empty.
        if (selected is null || selected.Snapshot!.RawBytes != null || selected.Snapshot.Sections.Count == 0 ||
            selected.Snapshot.Sections.Values.All(section => section.Count == 0))
        {
            return (null, "setup_unavailable");
        }
        // Copies the sections into new ordinally keyed dictionaries.
        var sections = selected.Snapshot.Sections.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyDictionary<string, string>)pair.Value.ToDictionary(value => value.Key, value => value.Value),
            StringComparer.Ordinal);
        return (new SocialLapSetup(selected.Label, selected.Snapshot.SetupName, selected.Snapshot.RecordedAt, sections), null);
    }
    /// <summary>
    /// The first 16 lowercase hex characters (64 bits) of the SHA-256 of the UTF-8 string.
    /// </summary>
    private static string ShortHash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..16];

    private sealed record Prepared(SocialLapContext Context, SocialLapSetup Setup, string? Code);
}
