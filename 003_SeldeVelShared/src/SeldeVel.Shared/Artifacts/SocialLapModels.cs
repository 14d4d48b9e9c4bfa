namespace SeldeVel.Shared.Artifacts;

/// <summary>
/// Immutable public content metadata for a canonical social lap artifact. Paths, install roots,
/// save names, local ids, and private setup contents deliberately do not belong in this model.
/// </summary>
public sealed record SocialLapContext(
    string SourceSimulator,
    string CarId,
    string TrackId,
    string LayoutKind,
    string LayoutId,
    IReadOnlyDictionary<string, string> ContentRevisions,
    IReadOnlyDictionary<string, string> ContentFingerprints,
    IReadOnlyDictionary<string, string> SoftwareVersions,
    string CaptureProfile,
    IReadOnlyList<Guid> SourceEpochIds,
    IReadOnlyList<string> CoverageGaps,
    string? CaptureSchema = null,
    IReadOnlyList<string>? MissingSignals = null,
    double? LapSplineLengthMeters = null);

/// <summary>The canonical, complete capture setup payload, separately consentable from telemetry.</summary>
public sealed record SocialLapSetup(
    string Label,
    string? SetupName,
    DateTime RecordedAtUtc,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Sections);

/// <summary>Receipt of a produced portable lap file, including its internal telemetry timing content hash.</summary>
public sealed record ExportedSocialLap(
    string Path,
    long SizeBytes,
    string DigestSha256,
    Guid ExportId,
    long DecodedBytes,
    string ContentSha256,
    bool SetupIncluded,
    IReadOnlyList<string> CoverageGaps);
