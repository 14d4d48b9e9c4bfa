/*
 * Immutable records for challenge submissions: the account and service context, a submission plan
 * with optional ids, and a committed lap candidate with its timing, digests and path.
 */
namespace SeldeVel.Shared.Challenges;

public sealed record ChallengeSubmissionContext(
    Guid AccountId,
    long ParticipantGeneration,
    string ServiceOrigin);

public sealed record ChallengeSubmissionPlan(
    ChallengeSubmissionPlanKind Kind,
    Guid? OperationId,
    Guid? ClientSubmissionId);

public sealed record ChallengeSubmissionCandidate(
    Guid AttemptId,
    Guid SegmentId,
    Guid LapId,
    long CaptureSequence,
    int LapTimeMs,
    string ComputedFinishUtcTicks,
    string PayloadDigestSha256,
    string FileDigestSha256,
    string RelativePath,
    DateTimeOffset CommittedAtUtc);
