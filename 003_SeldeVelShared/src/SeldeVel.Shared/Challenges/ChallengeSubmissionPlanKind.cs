namespace SeldeVel.Shared.Challenges;

/// <summary>Outcome of deciding whether a completed best improves a competitive history.</summary>
public enum ChallengeSubmissionPlanKind
{
    /// <summary>
    /// Values are explicit, so reordering members keeps each numeric identity.
    /// </summary>
    Enqueued = 0,
    AlreadyQueued = 1,
    NotImproving = 2,
    NoCandidate = 3
}
