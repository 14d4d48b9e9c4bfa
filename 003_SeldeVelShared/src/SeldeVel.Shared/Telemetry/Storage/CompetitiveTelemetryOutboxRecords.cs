/*
 * Immutable records for competitive lap data kept in telemetry storage: one tracks a candidate
 * lap's state, rejection codes and optional submission, the other a lap file written at a relative
 * path with its digests.
 */
using System.Collections.Generic;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// As a record, changing State or SubmissionId means making a modified copy, for example with a
/// with expression.
/// </summary>
public sealed record CompetitiveCandidateRecord(
    System.Guid AttemptId,
    System.Guid SegmentId,
    System.Guid LapId,
    long CaptureSequence,
    int LapTimeMs,
    string FinishTicks,
    CompetitiveCandidateState State,
    IReadOnlyList<string> RejectionCodes,
    System.Guid? SubmissionId,
    System.DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Two SHA-256 digests are kept, one covering the whole file and one covering its payload.
/// </summary>
public sealed record CompetitiveLapFileRecord(
    System.Guid AttemptId,
    System.Guid SegmentId,
    System.Guid LapId,
    long ParticipantGeneration,
    long CaptureSequence,
    int LapNumber,
    int FrameCount,
    long? ChannelMask,
    string RelativePath,
    string FileDigestSha256,
    string PayloadDigestSha256,
    string EvidenceJson,
    System.DateTimeOffset CommittedAtUtc);
