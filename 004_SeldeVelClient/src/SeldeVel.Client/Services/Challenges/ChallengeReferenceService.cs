/*
 * Fetches a challenge entry and turns its downloadable artifacts into local objects: a telemetry
 * lap becomes a reference lap, and an initial setup becomes a library entry that can then be
 * applied. LoadAsync returns the entry detail. OffersTelemetry and OffersSetup decide from the
 * link fields alone whether ImportLapAsync or OpenSetupAsync may download. Both go through
 * DownloadVerifiedAsync, which fills a delete-on-close temp file, checks its exact length and
 * SHA-256 digest, and rewinds it for the codec. SaveSetup must receive the copy that
 * OpenSetupAsync produced, and ApplySetup takes the ids that SaveSetup returns. Expected failures
 * come back as result objects carrying string codes, while unmatched exceptions still propagate.
 */
using System.IO;
using System.Security.Cryptography;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>Bounded client service for initial challenge reference artifacts.</summary>
public sealed class ChallengeReferenceService
{
    /// <summary>
    /// Caps bytes downloaded per artifact: 16,777,216 for a lap and 1,048,576 for a setup.
    /// DownloadVerifiedAsync lowers each cap further to the link's declared size.
    /// </summary>
    public const long MaxLapBytes = 16L * 1024 * 1024;
    public const long MaxSetupBytes = 1L * 1024 * 1024;
    /// <summary>
    /// Compared exactly, case-sensitive, against the link's Format in Usable.
    /// </summary>
    private const string TelemetryFormat = "mpw-lap-v1";
    private const string SetupFormat = "mpw-setup-v1";
    /// <summary>
    /// Channels counted per sample during import and sorted into available, missing or partial.
    /// Their order is the order of the reported available and missing arrays.
    /// </summary>
    private static readonly string[] SupportedChannelIds =
    [
        "speed", "throttle", "brake", "clutch", "steering", "rpm", "gear", "accLateral", "accLongitudinal", "accVertical",
        "distanceNorm", "distanceMeters", "worldX", "worldZ",
    ];
    private readonly IChallengeEntryReads _reads;
    private readonly SetupLibraryStore _library;
    private readonly IChallengeSetupApplier _applier;
    /// <summary>
    /// Checked first in ApplySetup, so a car on track blocks applying before the connector is
    /// consulted.
    /// </summary>
    private readonly Func<bool> _carOnTrack;
    /// <summary>
    /// Called at save time, not at construction, so the current profile and install are used.
    /// </summary>
    private readonly Func<(string ProfileId, string InstallId)> _owner;
    /// <summary>
    /// Optional; when null, OffersReport is false and ReportAsync returns NOT_AVAILABLE.
    /// </summary>
    private readonly IChallengeReports? _reports;

    public ChallengeReferenceService(
        IChallengeEntryReads reads, SetupLibraryStore library, IChallengeSetupApplier applier, Func<bool> carOnTrack,
        Func<(string ProfileId, string InstallId)> owner, IChallengeReports? reports = null)
        => (_reports, _reads, _library, _applier, _carOnTrack, _owner) = (reports, reads, library, applier, carOnTrack, owner);

    /// <summary>
    /// Any failure code outside the whitelist in Generic is reported as NOT_AVAILABLE.
    /// </summary>
    public async Task<ChallengeReferenceResult<EntryDetailDto>> LoadAsync(Guid challengeId, Guid entryVersionId, CancellationToken cancellationToken = default)
    {
        var detail = await _reads.EntryDetailAsync(challengeId, entryVersionId, cancellationToken).ConfigureAwait(false);
        return detail is { Success: true, Data: not null }
            ? new ChallengeReferenceResult<EntryDetailDto>(true, detail.Data, null)
            : new ChallengeReferenceResult<EntryDetailDto>(false, null, Generic(detail.Code));
    }

    public static bool OffersTelemetry(EntryDetailDto detail) => Usable(detail.Telemetry, TelemetryFormat);
    public static bool OffersSetup(EntryDetailDto detail) => Usable(detail.Setup, SetupFormat);

    /// <summary>
    /// Requires a report client and a non-empty report path; category validity is checked
    /// separately in ReportAsync.
    /// </summary>
    public bool OffersReport(EntryDetailDto detail)
        => _reports is not null && detail.Report is { Available: true, Path.Length: > 0 };

    /// <summary>Submits an explicit, caller-confirmed report object only (never implicit paths).</summary>
    public Task<ChallengeReportOutcome> ReportAsync(EntryDetailDto detail, string category, string? explanation, string idempotencyKey, CancellationToken cancellationToken = default)
        => _reports is not null && OffersReport(detail) && ChallengeReportCategories.All.Contains(category)
            ? _reports.ReportAsync(detail.Report!.Path, category, explanation, idempotencyKey, cancellationToken)
            : Task.FromResult(new ChallengeReportOutcome(false, "NOT_AVAILABLE", null));

    /// <summary>Imports the bounded MPW lap artifact as a reference lap.</summary>
    public async Task<ChallengeReferenceResult<ImportedChallengeLap>> ImportLapAsync(EntryDetailDto detail, CancellationToken cancellationToken = default)
    {
        // Rejects the link before any download happens.
        if (!Usable(detail.Telemetry, TelemetryFormat))
            return new(false, null, "NOT_AVAILABLE");
        // The await using disposes the temp stream on every return below, which deletes the file.
        await using var temp = await DownloadVerifiedAsync(detail.Telemetry!, MaxLapBytes, cancellationToken).ConfigureAwait(false);
        if (temp.Stream is null)
            return new(false, null, temp.Code);
        var frames = new List<TelemetryFrameSlim>();
        // Counts, per supported channel, the samples whose value is a JSON number. Null or string
        // values do not count.
        var observed = SupportedChannelIds.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        var extendedObserved = new HashSet<string>(StringComparer.Ordinal);
        LapArtifactReadResult read;
        try
        {
            // The callback runs once per decoded sample, building frames and channel statistics in
            // a single pass.
            read = await LapArtifactCodec.ReadAsync(temp.Stream, (sample, _) =>
            {
                frames.Add(Frame(sample));
                foreach (var id in SupportedChannelIds)
                {
                    if (sample.Values.TryGetValue(id, out var value) && value is { ValueKind: System.Text.Json.JsonValueKind.Number })
                        observed[id]++;
                }

                foreach (var channel in LapExportExtendedChannelCatalog.All)
                    if (sample.Values.TryGetValue(channel.Meta.ChannelId, out var value) && value is { ValueKind: System.Text.Json.JsonValueKind.Number })
                        extendedObserved.Add(channel.Meta.ChannelId);
                return ValueTask.CompletedTask;
            }, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or IOException)
        {
            // Only invalid-data, JSON and I/O faults become INVALID_ARTIFACT; other exceptions,
            // including cancellation, propagate.
            return new(false, null, "INVALID_ARTIFACT");
        }
        // A header the codec cannot interpret, or a lap with no samples, is rejected.
        if (!read.CanInterpret || read.Header is null || frames.Count == 0)
            return new(false, null, "INVALID_ARTIFACT");
        var declared = read.Header.Channels.Select(channel => channel.Id).ToArray();
        // A channel is missing if the header does not declare it or no sample carried a number for
        // it. For example, "clutch" declared but null in every sample is missing.
        var missing = SupportedChannelIds.Where(id => !declared.Contains(id, StringComparer.Ordinal) || observed[id] == 0).ToArray();
        // Partial means declared and numeric in some samples but not all. With 500 frames and
        // brake numeric in 480, brake is partial. The count here is taken before the run-up
        // repair.
        var partial = SupportedChannelIds.Where(id => declared.Contains(id, StringComparer.Ordinal) && observed[id] > 0 && observed[id] < frames.Count).ToArray();
        // Lap time is read only when the summary is an object with an int32 lapTimeMs; otherwise
        // it is 0.
        var time = read.Header.LapSummary.ValueKind == System.Text.Json.JsonValueKind.Object && read.Header.LapSummary.TryGetProperty("lapTimeMs", out var timeValue) && timeValue.TryGetInt32(out var lapTime) ? lapTime : 0;
        // Frames holds the same list that LapRunUpRepair.Repair receives next, so the lap carries
        // the repaired list.
        var lap = new ReferenceLapPack
        {
            TrackName = read.Header.TrackId,
            CarModel = read.Header.CarId,
            Label = detail.Result.Nickname,
            LapTimeMs = time,
            CreatedUtc = DateTime.UtcNow,
            Frames = frames,
        };
        LapRunUpRepair.Repair(frames);
        // Rechecked because the repair is treated as able to leave no frames.
        if (frames.Count == 0)
            return new(false, null, "INVALID_ARTIFACT");
        // Available channels keep SupportedChannelIds order. Extended ids keep catalog order but
        // include only those seen numeric at least once.
        var imported = new ImportedChallengeLap(lap, SupportedChannelIds.Except(missing).ToArray(), missing, read.DigestSha256){PartialChannelIds = partial,
            ExtendedChannelIds = LapExportExtendedChannelCatalog.All.Select(item => item.Meta.ChannelId).Where(extendedObserved.Contains).ToArray() };
        return new(true, imported, null);
    }

    /// <summary>Opens and validates only the bounded competitive initial setup artifact.</summary>
    public async Task<ChallengeReferenceResult<ChallengeSetupCopy>> OpenSetupAsync(EntryDetailDto detail, CancellationToken cancellationToken = default)
    {
        // Uses the same link checks as OffersSetup.
        if (!OffersSetup(detail))
            return new(false, null, "NOT_AVAILABLE");
        await using var temp = await DownloadVerifiedAsync(detail.Setup!, MaxSetupBytes, cancellationToken).ConfigureAwait(false);
        if (temp.Stream is null)
            return new(false, null, temp.Code);
        SetupArtifactReadResult read;
        try { read = await SetupArtifactCodec.ReadAsync(temp.Stream, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            return new(false, null, "INVALID_ARTIFACT");
        }
        var summary = read.Artifact?.CompetitiveSetup;
        // Accepts only an initial competitive copy for assetto_corsa that has raw text. The
        // codec's digest must also match the link's digest, ignoring case.
        if (summary is null
            || summary.Schema != "seldevel.competitive-setup-copy.v1"
            || summary.Kind != "initial"
            || read.Artifact!.Payload.SimulatorId != "assetto_corsa"
            || string.IsNullOrEmpty(read.Artifact!.Payload.RawText)
            || !string.Equals(read.DigestSha256, detail.Setup!.DigestSha256, StringComparison.OrdinalIgnoreCase))
            return new(false, null, "NOT_A_COMPETITIVE_COPY");
        // Copies the change list into an array for the history object.
        var history = new ChallengeSetupHistory(summary.HistoryCoverage, summary.Changes.ToArray(), summary.OmittedChanges);
        return new(true, new ChallengeSetupCopy(read.Artifact!, read.OriginalBytes, read.DigestSha256, history, SuggestedName(detail)), null);
    }

    /// <summary>Saves a verified source-bound Assetto Corsa setup as one new separate profile entity.</summary>
    public ChallengeReferenceResult<SavedChallengeSetup> SaveSetup(ChallengeSetupCopy copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        var payload = copy.Artifact.Payload;
        try
        {
            // Null track becomes an empty string here and in the insert, so the name uniqueness
            // check and the stored row use the same key.
            var name = UniqueName(payload.SimulatorId, payload.CarId, payload.TrackId ?? string.Empty, copy.SuggestedName);
            var snapshot = AssettoCorsaSetupIO.ParseIni(payload.RawText, name);
            // Keeps the exact downloaded text on the snapshot in place of anything produced by
            // parsing.
            snapshot.RawText = payload.RawText;
            var (profile, install) = _owner();
            // The owner pair from _owner is passed in two argument positions of the insert.
            var saved = _library.InsertSetupWithFirstVersion(
                payload.SimulatorId, payload.CarId, payload.TrackId ?? string.Empty, name, profile, install, snapshot, payload.RawText,
                Loc.T("challenges.setup.savedNote"), profile, install);
            return new(true, new SavedChallengeSetup(saved.Id, saved.ActiveVersionId, name), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or ArgumentException)
        {
            // Only these exception types map to SAVE_FAILED; any other exception propagates to the
            // caller.
            return new ChallengeReferenceResult<SavedChallengeSetup>(false, null, "SAVE_FAILED");
        }
    }

    /// <summary>Applies a saved profile version through the setup applier; never shares or launches.</summary>
    public ChallengeReferenceResult<bool> ApplySetup(SavedChallengeSetup saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        if (_carOnTrack())
            return new(false, false, "CAR_ON_TRACK");
        // Reached only when the car is not on track.
        if (!_applier.IsConnectorAvailable)
            return new(false, false, "CONNECTOR_UNAVAILABLE");
        var result = _applier.Apply(saved.SetupId, saved.VersionId);
        // A failed apply without its own code is reported as APPLY_FAILED.
        return result.Ok ? new(true, true, null) : new ChallengeReferenceResult<bool>(false, false, result.Code ?? "APPLY_FAILED");
    }

    private async Task<VerifiedDownload> DownloadVerifiedAsync(EntryArtifactLinkDto link, long limit, CancellationToken cancellationToken)
    {
        // A random name with CreateNew never reuses an existing file. FileShare.None and
        // DeleteOnClose keep the file private and remove it when disposed.
        var temp = new FileStream(Path.Combine(Path.GetTempPath(), "seldevel-challenge-" + Guid.NewGuid().ToString("N")),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
        // On an exception the stream is disposed, deleting the file, and the exception rethrown.
        // On a failure code, Fail disposes it.
        try
        {
            // SizeBytes is non-null because Usable required it to be positive. A setup link
            // declaring 2,000,000 bytes gets a 1,048,576 limit, so it cannot pass the exact-length
            // check below.
            var result = await _reads.DownloadAsync(link.ContentPath, Math.Min(limit, link.SizeBytes!.Value), temp, cancellationToken).ConfigureAwait(false);
            if (!result.Ok)
                return Fail(temp, Generic(result.Code));
            // The file must hold exactly the declared byte count, neither truncated nor padded.
            if (temp.Length != link.SizeBytes)
                return Fail(temp, "SIZE_MISMATCH");
            // Rewinds after writing so the hash covers the file from its first byte.
            temp.Position = 0;
            // Lowercase hex, but the comparison below ignores case anyway.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(temp, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
            if (!string.Equals(hash, link.DigestSha256, StringComparison.OrdinalIgnoreCase))
                return Fail(temp, "DIGEST_MISMATCH");
            // Rewound again so the codec reads from the start.
            temp.Position = 0;
            return new VerifiedDownload { Stream = temp };
        }
        catch { await temp.DisposeAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Holds either a verified Stream or a failure Code; callers test Stream for null.
    /// </summary>
    private sealed class VerifiedDownload : IAsyncDisposable
    {
        public Stream? Stream { get; init; }
        public string? Code { get; init; }
        public ValueTask DisposeAsync() => Stream?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
    /// <summary>
    /// Disposes the temp stream at once, deleting the file, and returns only the code.
    /// </summary>
    private static VerifiedDownload Fail(FileStream temp, string code) { temp.Dispose(); return new VerifiedDownload { Code = code }; }
    /// <summary>
    /// DigestSha256 length 64 matches a hex SHA-256 digest. Every listed field must hold, and the
    /// format must match exactly.
    /// </summary>
    private static bool Usable(EntryArtifactLinkDto? link, string format)
        => link is { Available: true, ContentPath.Length: > 0, DigestSha256.Length: 64, SizeBytes: > 0 } && link.Format == format;
    /// <summary>
    /// Passes through four known transport codes; anything else, including null, becomes
    /// NOT_AVAILABLE.
    /// </summary>
    private static string Generic(string? code) => code is "NETWORK_ERROR" or "UNAUTHENTICATED" or "INVALID_RESPONSE" or "TOO_LARGE" ? code : "NOT_AVAILABLE";

    /// <summary>
    /// Any channel that is absent or non-numeric reads as 0. Gear and lap time are truncated by the
    /// int casts.
    /// </summary>
    private static TelemetryFrameSlim Frame(LapArtifactSampleDto sample)
    {
        double Value(string id)
            => sample.Values.TryGetValue(id, out var value) && value is { ValueKind: System.Text.Json.JsonValueKind.Number } element && element.TryGetDouble(out var number) ? number : 0;
        float Number(string id) => (float)Value(id);
        var legacy = new TelemetryFrameSlim
        {
            SpeedKmh = Number("speed"), Throttle = Number("throttle"), Brake = Number("brake"),
            Clutch = Number("clutch"), SteeringAngle = Number("steering"), Rpm = Number("rpm"),
            Gear = (int)Number("gear"), AccGLateral = Number("accLateral"), AccGFrontal = Number("accLongitudinal"),
            AccGVertical = Number("accVertical"), DistanceNorm = Number("distanceNorm"), DistanceMeters = Number("distanceMeters"),
            WorldX = Number("worldX"), WorldZ = Number("worldZ"), CurrentLapTimeMs = (int)Value("lapTimeMs"),
        };
        // A row is built only when some extended channel has a number; otherwise the plain frame
        // is returned unchanged.
        LapParquetRow? row = null;
        foreach (var channel in LapExportExtendedChannelCatalog.All)
            if (sample.Values.TryGetValue(channel.Meta.ChannelId, out var value) && value is { ValueKind: System.Text.Json.JsonValueKind.Number } element && element.TryGetDouble(out var number))
            {
                row ??= LapParquetRow.FromFrame(legacy);
                channel.Set(row, number);
            }

        return row?.ToFrame() ?? legacy;
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_' from the nickname. "Fast_Lap 1!" with 93456 ms gives
    /// "Fast_Lap1-93456ms-initial", and an empty result uses "challenge" as the stem.
    /// </summary>
    private static string SuggestedName(EntryDetailDto detail)
    {
        var raw = new string(detail.Result.Nickname.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        var stem = raw.Length == 0 ? "challenge" : raw;
        var candidate = $"{stem}-{detail.Result.LapTimeMs}ms-initial";
        // Falls back to a fixed name when the candidate fails the file-name check.
        return AssettoCorsaSetupIO.IsSafeFileName(candidate) ? candidate : "challenge-initial";
    }

    /// <summary>
    /// Tries the base name, then base-2, base-3 and so on, until no active setup with that name
    /// exists for the simulator, car and track.
    /// </summary>
    private string UniqueName(string simulatorId, string carId, string trackId, string baseName)
    {
        var name = baseName;
        var counter = 2;
        while (_library.NameExistsActive(simulatorId, carId, trackId, name))
        {
            name = $"{baseName}-{counter}";
            counter++;
        }

        return name;
    }
}
