using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.TransferWorker;

/// <param name="DatabasePath">The channel's outbox database (competition/outbox.db).</param>
/// <param name="SessionPath">The channel's session token file.</param>
/// <param name="AccountId">The account the session names; only its operations are transferred.</param>
/// <param name="ServiceOrigin">The normalized service origin the operations were queued for.</param>
/// <param name="SupportedActionTypes">Outbox operation kinds this worker handles.</param>
public sealed record ArtifactTransferOptions(
    string DatabasePath,
    string SessionPath,
    Guid AccountId,
    string ServiceOrigin,
    IReadOnlyList<string> SupportedActionTypes)
{
    /// <summary>Operations processed per run; diagnostics do not count.</summary>
    public int BatchSize { get; init; } = 16;

    public void Validate()
    {
        if (!Path.IsPathFullyQualified(DatabasePath) || !Path.IsPathFullyQualified(SessionPath) || AccountId == Guid.Empty
            || ApiServiceOrigin.Normalize(ServiceOrigin) != ServiceOrigin || BatchSize <= 0
            || !SupportedActionTypes.Contains(ChallengeSubmissionCoordinator.OperationKind))
            throw new ArgumentException("Complete transfer options are required.");
    }
}
