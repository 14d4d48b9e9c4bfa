/*
 * Records that hold one transfer's saved progress and count a run's outcomes, where the count
 * decides whether another run follows.
 */
namespace SeldeVel.TransferWorker;

public sealed record ChallengeTransferState(
    Guid OperationId,
    Guid AttemptId,
    Guid LapId,
    string Stage,
    int Round,
    string ExportPath,
    long? ExportSizeBytes,
    string ExportDigest,
    Guid? ArtifactId,
    DateTimeOffset? ReservationExpiresAtUtc,
    bool UploadStarted,
    int Failures,
    DateTimeOffset? NextAttemptAtUtc,
    string Diagnostic);

public sealed record ChallengeTransferRun(
    int Completed,
    int Deferred,
    int Diagnostics,
    bool Halted)
{
    /// <summary>
    /// For example, a run that is not halted with Completed 0 and Deferred 0 gives false, because
    /// it made no progress.
    /// </summary>
    public bool ShouldContinue => !Halted && (Completed > 0 || Deferred > 0);
}
