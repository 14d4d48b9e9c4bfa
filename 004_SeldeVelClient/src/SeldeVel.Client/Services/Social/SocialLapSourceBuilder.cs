/*
 * Decides whether a locally recorded lap can be shared socially and, if it can, builds the package
 * that shares it. InspectAsync runs three checks in order: the simulator mapping, then the session
 * identity, then the capture metadata from the injected reader. It stops at the first failure and
 * returns the block reason along with whatever it has read so far. BuildAsync runs that inspection
 * again, reads the lap's frames, and turns them into rows plus a context record. For
 * "pista_motorsport" the context carries fingerprints, versions, schema and signals, and setups
 * are dropped.
 */
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Social;

public sealed record SocialLapReadiness(SocialLapShareBlock Block,
    SessionIdentity? Identity = null,
    SessionCaptureDto? Capture = null)
{
    /// <summary>
    /// Any block other than None refuses sharing; Identity and Capture are filled only as far as
    /// the checks got.
    /// </summary>
    public bool CanShare => Block == SocialLapShareBlock.None;
}

public sealed class SocialLapSourceBuilder
{
    private ILocalLapReader _reader;
    public SocialLapSourceBuilder(ILocalLapReader reader)
    {
        _reader = reader;
    }

    /// <summary>
    /// Matching is exact and case-sensitive; for example "PISTAMotorsport" and "pista_motorsport"
    /// both give "pista_motorsport", and any unmapped id gives null, which InspectAsync treats as
    /// unsupported.
    /// </summary>
    public static string? CatalogSimulator(string simulatorId) => simulatorId switch
    {
        "AssettoCorsa" => "assetto_corsa",
        "PISTAMotorsport" or "pista_motorsport" => "pista_motorsport",
        _ => null
    };

    public async Task<SocialLapReadiness> InspectAsync(
        SessionDetailDto session,
        CancellationToken cancellationToken = default)
    {
        if (CatalogSimulator(session.SimulatorId) is null)
        {
            return new SocialLapReadiness(SocialLapShareBlock.UnsupportedSimulator);
        }

        var identity = await _reader.IdentityAsync(session.Id, cancellationToken).ConfigureAwait(false);
        if (!SessionIdentity.IsPresentAndComplete(identity))
        {
            return new SocialLapReadiness(SocialLapShareBlock.IdentityUnavailable, identity);
        }

        var capture = await _reader.CaptureAsync(session.Id, cancellationToken).ConfigureAwait(false);
        // A null capture blocks every simulator; "pista_motorsport" also needs the contract check,
        // the "sample-channel-mask:v1" signal and at least one epoch id, with every id a non-empty
        // Guid, while other simulators only need the "reduced" or "extended" profile.
        var pista = CatalogSimulator(session.SimulatorId) == "pista_motorsport";
        if (capture is null || (
            pista
                ? !PistaSocialLapContract.IsSupportedCapture(
                    capture.CaptureProfile,
                    capture.Schema,
                    capture.ContentFingerprints,
                    capture.SoftwareVersions)
                    || !capture.PresentSignals.Contains("sample-channel-mask:v1", StringComparer.Ordinal)
                    || capture.SourceEpochIds.Count == 0
                    || capture.SourceEpochIds.Any(id => !Guid.TryParse(id, out var parsed) || parsed == Guid.Empty)
                : capture.CaptureProfile != "reduced" && capture.CaptureProfile != "extended"))
        {
            return new SocialLapReadiness(SocialLapShareBlock.CaptureUnknown, identity, capture);
        }

        return new SocialLapReadiness(SocialLapShareBlock.None, identity, capture);
    }

    public async Task<SocialLapSource?> BuildAsync(
        SessionDetailDto session,
        int sequenceIndex,
        int lapNumber,
        int lapTimeMs,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var readiness = await InspectAsync(session, cancellationToken).ConfigureAwait(false);
        // A lap time of zero or less yields null before any frames are read.
        if (!readiness.CanShare || lapTimeMs <= 0)
        {
            return null;
        }

        var frames = await _reader.FramesAsync(session.Id, sequenceIndex, lapNumber, lapTimeMs, cancellationToken)
            .ConfigureAwait(false);
        if (frames.Count == 0)
        {
            return null;
        }

        // CanShare is true only from InspectAsync's final return, which passes both the identity
        // and the non-null capture.
        var identity = readiness.Identity!;
        var capture = readiness.Capture!;
        var pista = CatalogSimulator(session.SimulatorId) == "pista_motorsport";
        // Unparseable or empty ids are dropped; inspection has already rejected these for
        // "pista_motorsport", so only other simulators' lists can shrink here.
        var epochIds = capture.SourceEpochIds
            .Select(id => Guid.TryParse(id, out var parsed) ? parsed : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();
        // The fingerprint and version maps are copied with ordinal comparers only for
        // "pista_motorsport"; other simulators get empty maps and null schema, missing signals and
        // spline length.
        var context = new SocialLapContext(
            CatalogSimulator(session.SimulatorId)!,
            identity.CarId,
            identity.TrackId,
            identity.LayoutKind,
            identity.LayoutId,
            new Dictionary<string, string>(),
            pista ? new Dictionary<string, string>(capture.ContentFingerprints, StringComparer.Ordinal) : new(),
            pista ? new Dictionary<string, string>(capture.SoftwareVersions, StringComparer.Ordinal) : new(),
            capture.CaptureProfile,
            epochIds,
            capture.Gaps.ToList(),
            pista ? capture.Schema : null,
            pista ? capture.MissingSignals.ToList() : null,
            pista ? capture.LapSplineLengthMeters : null);
        var laps = frames.Select(LapParquetRow.FromFrame).ToList();
        // For "pista_motorsport", a single row without PublishedChannels makes the whole lap
        // unsharable.
        if (pista && laps.Any(row => row.PublishedChannels is null))
        {
            return null;
        }
        // "pista_motorsport" laps carry an empty setup list instead of the session's setups.
        return new SocialLapSource(
            session.Id,
            sequenceIndex,
            lapNumber,
            lapTimeMs,
            laps,
            context,
            pista ? new List<SessionSetupEntry>() : session.Setups);
    }
}
