/*
 * Opens a saved social lap file, checks it against its stored SHA-256 digest and record metadata,
 * and decodes its samples into telemetry frames. While decoding it counts the numeric values per
 * channel, then packs the frames into a reference lap together with a channel coverage.
 * ReferenceOverlayPlan takes that coverage and the local session's frames and decides whether the
 * reference can be drawn, which channels qualify, or why it cannot. OpenAsync drives
 * ReadFramesAsync, which calls Frame for each kept sample; callers feed the plan factories
 * separately.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.Services.Social;

/// <summary>
/// In the factories below, a non-drawable plan carries a reason code; a drawable plan has a null
/// reason, except "TIMING_ONLY", where Channels is empty but delta time exists.
/// </summary>
public sealed record ReferenceOverlayPlan(bool Drawable, string? Reason, IReadOnlySet<string> Channels)
{
    /// <summary>
    /// Only these ids can enter Channels; any other comparable id in the coverage is ignored.
    /// </summary>
    private static readonly string[] Drawn = { "speed", "throttle", "brake", "steering", "gear" };
    public static ReferenceOverlayPlan For(ReferenceChannelCoverage coverage, bool localAxisIsMeters)
    {
        // The axis must be comparable before any channel is checked, e.g. false selects
        // "distanceNorm" and failing it returns AXIS_NOT_COMPARABLE with no channels.
        var axis = localAxisIsMeters ? "distanceMeters" : "distanceNorm";
        if (!coverage.IsComparable(axis)) return new(false, "AXIS_NOT_COMPARABLE", new HashSet<string>());
        // If only speed and gear are comparable, Channels becomes {speed, gear}.
        var channels = Drawn.Where(coverage.IsComparable).ToHashSet(StringComparer.Ordinal);
        return channels.Count == 0
            ? new(false, "NO_COMPARABLE_CHANNEL", channels)
            : new(true, null, channels);
    }
    public static ReferenceOverlayPlan ForNativeComparison(
        SeldeVel.Shared.DTOs.LapArtifactHeaderDto header,
        ReferenceChannelCoverage coverage,
        SeldeVel.Shared.DTOs.SessionCaptureDto localCapture,
        IReadOnlyList<TelemetryFrameSlim> localFrames,
        IReadOnlyList<TelemetryFrameSlim>? referenceFrames = null)
    {
        // Every local frame must publish all bits of this mask; a null PublishedChannels counts as
        // 0 and fails, so frames reaching NativeChannels all have a value.
        const long observedCore = 1688849860263936L;
        // The conditions short-circuit in order, so the later checks run only on a non-empty list.
        if (localFrames.Count == 0
            || !LocalAxisIsObserved(localFrames)
            || !SeldeVel.Shared.Artifacts.PistaSocialLapContract.MatchesStoredCapture(header, localCapture)
            || localFrames.Any(f => ((f.PublishedChannels ?? 0L) & observedCore) != observedCore)
            || !SeldeVel.Shared.Telemetry.Analysis.TelemetryObservations.ValidObservedClock(localFrames))
            return new(false, "SOURCE_NOT_COMPARABLE", new HashSet<string>());
        return NativeChannels(coverage, localFrames, referenceFrames);
    }
    /// <summary>
    /// Same gate as the header overload, but the source is matched through the pack, and the pack's
    /// frames serve as reference, so the timing fallback can apply.
    /// </summary>
    public static ReferenceOverlayPlan ForNativeComparison(
        SeldeVel.Shared.Telemetry.Analysis.ReferenceLapPack pack,
        ReferenceChannelCoverage coverage,
        SeldeVel.Shared.Telemetry.Storage.SessionIdentity localIdentity,
        SeldeVel.Shared.DTOs.SessionCaptureDto localCapture, IReadOnlyList<TelemetryFrameSlim> localFrames)
    {
        const long observedCore = 1688849860263936L;
        if (localFrames.Count == 0
            || !LocalAxisIsObserved(localFrames)
            || !SeldeVel.Shared.Telemetry.Analysis.PistaReferencePackContract.MatchesLocalSource(pack, localIdentity, localCapture)
            || localFrames.Any(f => ((f.PublishedChannels ?? 0L) & observedCore) != observedCore)
            || !SeldeVel.Shared.Telemetry.Analysis.TelemetryObservations.ValidObservedClock(localFrames))
            return new(false, "SOURCE_NOT_COMPARABLE", new HashSet<string>());
        return NativeChannels(coverage, localFrames, pack.Frames);
    }

    /// <summary>
    /// The local axis counts as observed when a spline crossing index can be built; the index
    /// itself is discarded.
    /// </summary>
    internal static bool LocalAxisIsObserved(IReadOnlyList<TelemetryFrameSlim> localFrames) =>
        SeldeVel.Shared.Telemetry.Analysis.SplineCrossingIndex.TryCreate(localFrames, out _);

    private static ReferenceOverlayPlan NativeChannels(
        ReferenceChannelCoverage coverage, IReadOnlyList<TelemetryFrameSlim> localFrames,
        IReadOnlyList<TelemetryFrameSlim>? referenceFrames)
    {
        // Reuses the meters-axis plan; only an axis failure returns directly, because channels are
        // filtered again by observation below.
        var axis = ReferenceOverlayPlan.For(coverage, true);
        if (axis.Reason == "AXIS_NOT_COMPARABLE") return axis;
        // Starts from all bits set and ANDs each frame's mask, so a channel survives only if every
        // frame published it: 0b110 and 0b011 give 0b010.
        var observed = localFrames.Aggregate(unchecked((LapChannelMask)(-1L)), (mask, frame) => mask & (LapChannelMask)frame.PublishedChannels!.Value);
        var channels = axis.Channels.Where(id => SeldeVel.Shared.Artifacts.PistaSocialLapContract.HasObservation(id, observed)).ToHashSet(StringComparer.Ordinal);
        if (channels.Count > 0) return new(true, null, channels);
        // With no channel left, a drawable TIMING_ONLY plan needs reference frames whose delta
        // time has a finite value. The header overload without reference frames ends in
        // NO_COMPARABLE_CHANNEL here.
        return referenceFrames is not null && SeldeVel.Shared.Telemetry.Analysis.TelemetryAnalysisEngine.CalculateDeltaTime(localFrames, referenceFrames).Any(float.IsFinite)
            ? new(true, "TIMING_ONLY", channels)
            : new(false, "NO_COMPARABLE_CHANNEL", channels);
    }
}

/// <summary>
/// Bundles everything a caller needs to build overlay plans without reopening the file.
/// </summary>
public sealed record OpenedSavedLap(
    SeldeVel.Shared.Telemetry.Analysis.ReferenceLapPack Pack,
    SeldeVel.Client.Services.Setups.SetupLibraryStore.SavedLapRecord Record,
    SeldeVel.Shared.DTOs.LapArtifactHeaderDto Header,
    ReferenceChannelCoverage Coverage);

public sealed class SavedLapReferenceOpener
{
    private readonly SetupLibraryStore store;
    public SavedLapReferenceOpener(SetupLibraryStore store) { this.store = store; }

    public async Task<SocialSetupResult<OpenedSavedLap>> OpenAsync(
        Guid accountId, Guid localSavedCopyId, CancellationToken cancellationToken = default)
    {
        // Empty ids are rejected before the store is queried.
        if (accountId == Guid.Empty || localSavedCopyId == Guid.Empty)
            return new SocialSetupResult<OpenedSavedLap>(false, null, "INVALID_REQUEST");
        var record = await store.GetSavedLapAsync(accountId, localSavedCopyId).ConfigureAwait(false);
        if (record is not { } copy) return new SocialSetupResult<OpenedSavedLap>(false, null, "NOT_FOUND");
        // A file removed after this check surfaces as an IOException, which the catch maps to
        // INVALID_ARTIFACT.
        if (!File.Exists(copy.Path)) return new SocialSetupResult<OpenedSavedLap>(false, null, "FILE_MISSING");
        try
        {
            await using var stream = new FileStream(
                copy.Path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024,
                FileOptions.SequentialScan);
            // The digest covers the whole file and is compared as lowercase hex, ordinally, so the
            // stored digest must also be lowercase.
            var digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(Convert.ToHexString(digest).ToLowerInvariant(), copy.Record.ArtifactDigestSha256,
                StringComparison.Ordinal)) return new SocialSetupResult<OpenedSavedLap>(false, null, "INVALID_ARTIFACT");
            // Hashing read the stream to its end; without rewinding, the reader would see no data.
            stream.Position = 0;
            // Each key in observed maps to the number of samples with a numeric value for that
            // channel.
            var (read, frames, observed) = await ReadFramesAsync(stream, cancellationToken).ConfigureAwait(false);
            if (!read.CanInterpret) return new SocialSetupResult<OpenedSavedLap>(false, null, "UNSUPPORTED_SCHEMA");
            var header = read.Header;
            // One simulator id needs an extra header support check beyond CanInterpret.
            if (header.SourceSimulator == "pista_motorsport"
                && !SeldeVel.Shared.Artifacts.PistaSocialLapContract.IsSupportedHeader(header))
                return new SocialSetupResult<OpenedSavedLap>(false, null, "UNSUPPORTED_SCHEMA");
            var meta = copy.Record.Meta;
            // The reader's own digest must also match, and every header identity field must equal
            // the saved record's metadata.
            if (!string.Equals(read.DigestSha256, copy.Record.ArtifactDigestSha256, StringComparison.Ordinal)
                || header.Purpose != "social-lap" || frames.Count == 0
                || header.SourceSimulator != meta.SimulatorId || header.CarId != meta.CarId
                || header.TrackId != meta.TrackId || header.LayoutKind != meta.LayoutKind
                || header.LayoutId != meta.LayoutId || header.ExportId != meta.ExportId)
                return new SocialSetupResult<OpenedSavedLap>(false, null, "INVALID_ARTIFACT");
            var coverage = ReferenceChannelCoverage.Evaluate(header, observed, frames.Count);
            var pack = new SeldeVel.Shared.Telemetry.Analysis.ReferenceLapPack
            {
                TrackName = header.TrackId, CarModel = header.CarId, LapTimeMs = meta.LapTimeMs,
                Label = string.IsNullOrWhiteSpace(meta.AuthorDisplay)
                    ? TimeSpan.FromMilliseconds(meta.LapTimeMs).ToString(@"m\:ss\.fff")
                    : $"{meta.AuthorDisplay} {TimeSpan.FromMilliseconds(meta.LapTimeMs):m\\:ss\\.fff}",
                CreatedUtc = copy.Record.SavedAtUtc.UtcDateTime, Frames = frames
            };
            return new SocialSetupResult<OpenedSavedLap>(true, new OpenedSavedLap(pack, copy.Record, header, coverage), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
        {
            return new SocialSetupResult<OpenedSavedLap>(false, null, "INVALID_ARTIFACT");
        }
    }

    /// <summary>
    /// The validator gets the header through the header callback and each sample through the sample
    /// callback. After reading, Complete receives the read result.
    /// </summary>
    internal static async Task<(LapArtifactReadResult Result, List<TelemetryFrameSlim> Frames, Dictionary<string, int> Counts)> ReadFramesAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        var frames = new List<TelemetryFrameSlim>();
        var observed = new Dictionary<string, int>(StringComparer.Ordinal);
        var native = new SeldeVel.Shared.Artifacts.PistaSocialLapContract.ReadValidator();
        var read = await LapArtifactCodec.ReadAsync(stream, (sample, _) =>
        {
            native.Sample(sample);
            // Samples the validator marks native but unsupported are dropped: they produce no
            // frame and add no counts.
            if (native.IsNative && !native.Supported) return ValueTask.CompletedTask;
            // The frame takes the channel mask that the validator computed for this sample.
            var frame = Frame(sample); frame.PublishedChannels = native.LastSampleChannels; frames.Add(frame);
            // Only numeric JSON values count; null or string values leave the count unchanged.
            foreach (var value in sample.Values)
                if (value.Value is { ValueKind: JsonValueKind.Number })
                    observed[value.Key] = observed.GetValueOrDefault(value.Key) + 1;
            return ValueTask.CompletedTask;
        }, cancellationToken, (header, _) => { native.Header(header); return ValueTask.CompletedTask; }).ConfigureAwait(false);
        native.Complete(read);
        return (read, frames, observed);
    }

    /// <summary>
    /// Missing or non-numeric values become 0, so only the counts from ReadFramesAsync tell an
    /// absent channel from a true zero.
    /// </summary>
    private static TelemetryFrameSlim Frame(Shared.DTOs.LapArtifactSampleDto sample)
    {
        static float Number(Shared.DTOs.LapArtifactSampleDto sample, string id) =>
            sample.Values.TryGetValue(id, out var value) && value is { ValueKind: JsonValueKind.Number } number && number.TryGetDouble(out var d)
                ? (float)d : 0f;
        // Values that are not Int32 fall back to the float path and are truncated, e.g. 2.7
        // becomes 2.
        static int Integer(Shared.DTOs.LapArtifactSampleDto sample, string id) =>
            sample.Values.TryGetValue(id, out var value) && value is { ValueKind: JsonValueKind.Number } number && number.TryGetInt32(out var i)
                ? i : (int)Number(sample, id);
        return new TelemetryFrameSlim
        {
            CurrentLapTimeMs = Integer(sample, "lapTimeMs"), SpeedKmh = Number(sample, "speed"),
            Throttle = Number(sample, "throttle"), Brake = Number(sample, "brake"),
            Clutch = Number(sample, "clutch"), SteeringAngle = Number(sample, "steering"),
            Rpm = Number(sample, "rpm"), Gear = Integer(sample, "gear"),
            AccGLateral = Number(sample, "accLateral"), AccGFrontal = Number(sample, "accLongitudinal"), AccGVertical = Number(sample, "accVertical"),
            DistanceNorm = Number(sample, "distanceNorm"), DistanceMeters = Number(sample, "distanceMeters"),
            WorldX = Number(sample, "worldX"), WorldZ = Number(sample, "worldZ"),
            FuelLiters = Number(sample, "fuel"), BrakeBias = Number(sample, "brakeBiasRear"),
            TyreWear = [Number(sample, "tyreRemainingFL"), Number(sample, "tyreRemainingFR"), Number(sample, "tyreRemainingRL"), Number(sample, "tyreRemainingRR")]
        };
    }
}
