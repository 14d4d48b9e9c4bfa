
/*
 * Immutable record of one competitive lap commit: its attempt, segment and lap identifiers,
 * capture sequence, two SHA-256 digest strings, relative path, recovery state, optional commit
 * time and diagnostic.
 */
namespace SeldeVel.Shared.Telemetry.Storage;

public sealed record CompetitiveLapCommitReceipt(
    Guid AttemptId,
    Guid SegmentId,
    Guid LapId,
    long CaptureSequence,
    string DigestSha256,
    string PayloadDigestSha256,
    string RelativePath,
    CompetitiveLapRecoveryState State,
    DateTimeOffset? CommittedAtUtc,
    string? Diagnostic = null);
