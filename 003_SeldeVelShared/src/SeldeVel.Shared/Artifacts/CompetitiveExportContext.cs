using System;
using System.Collections.Generic;

namespace SeldeVel.Shared.Artifacts;

/// <summary>
/// Identity, provenance, and coverage context for one competitive export.
/// </summary>
public sealed record CompetitiveExportContext(
    string SourceSimulator,
    string CarId,
    string TrackId,
    string LayoutId,
    IReadOnlyDictionary<string, string> ContentRevisions,
    IReadOnlyDictionary<string, string> ContentFingerprints,
    IReadOnlyDictionary<string, string> SoftwareVersions,
    string CaptureProfile,
    IReadOnlyList<string> ChannelIds,
    IReadOnlyList<Guid> SourceEpochIds,
    IReadOnlyList<string> CoverageGaps);
