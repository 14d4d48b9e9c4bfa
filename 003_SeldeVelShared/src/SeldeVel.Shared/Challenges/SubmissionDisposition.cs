namespace SeldeVel.Shared.Challenges;

/// <summary>Durable queue instruction derived from an authenticated remote decision.</summary>
public enum SubmissionDisposition
{
    /// <summary>
    /// Admitted is the zero default, and values follow order, so append new members.
    /// </summary>
    Admitted,
    RetrySame,
    RejectedIndividually,
    TerminateAttempt,
    NotImproved,
    RecoverByIdentity,
    KeepPendingDiagnostic
}
