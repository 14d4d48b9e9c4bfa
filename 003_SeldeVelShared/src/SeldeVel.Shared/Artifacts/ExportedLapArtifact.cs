using System;

namespace SeldeVel.Shared.Artifacts;

/// <summary>
/// One produced per-lap artifact inside a competitive export.
/// </summary>
public sealed record ExportedLapArtifact(
    string Path,
    long SizeBytes,
    string DigestSha256,
    Guid ExportId,
    long DecodedBytes);
