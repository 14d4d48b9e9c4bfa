namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Commit intent for a locally verified lap artifact, with its temporary and final paths,
/// digest and commit state.
/// </summary>
public sealed record LocalLapCommitIntent(
    Guid OperationId,
    Guid AttemptId,
    long ParticipantGeneration,
    Guid SegmentId,
    Guid LapId,
    string TemporaryRelativePath,
    string FinalRelativePath,
    string DigestSha256,
    DateTimeOffset CreatedAtUtc,
    LocalLapCommitState State = LocalLapCommitState.Intent,
    DateTimeOffset? CommittedAtUtc = null,
    long CaptureSequence = 0,
    int LapNumber = 0,
    int FrameCount = 0,
    long? ChannelMask = null,
    string EvidenceJson = "{}",
    string? FileDigestSha256 = null);
