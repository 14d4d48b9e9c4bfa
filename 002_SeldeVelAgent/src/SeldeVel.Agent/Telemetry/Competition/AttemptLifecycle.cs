/*
 * Tracks one authorized competitive attempt through a small state machine and turns each lap's
 * time evidence into a disposition. The phase starts at Running and changes only through Move,
 * under a lock. Move accepts a transition only from a listed set of source phases and returns the
 * follow-up actions for the caller to carry out. ClassifyLap reads the phase first: after any
 * transition, laps become personal. While the phase is Running, a lap's place against the close
 * time decides whether it competes.
 */
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Agent.Telemetry.Competition;

public enum LapDispositionKind { Competitive, Personal, NotEligible }

public sealed record LapDisposition(LapDispositionKind Kind, IReadOnlyList<string> Reasons);

/// <summary>
/// A rejected transition carries Accepted false, the unchanged current phase and an empty action
/// list.
/// </summary>
public sealed record AttemptLifecycleDecision(bool Accepted, AttemptPhase Phase, IReadOnlyList<AttemptLifecycleAction> Actions);

/// <summary>
/// Phase of one authorized attempt: which laps still compete for it, and what an exit, a close,
/// a revocation or an invalidation must do next.
/// </summary>
public sealed class AttemptLifecycle
{
    /// <summary>
    /// Guards every read and write of _phase, so concurrent Exit, Revoke or ClassifyLap calls see
    /// one consistent phase.
    /// </summary>
    private readonly object _gate = new();
    private AttemptPhase _phase = AttemptPhase.Running;

    public AttemptLifecycle(AgentAuthorizationBundle authorization)
    {
        Authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
    }

    public AgentAuthorizationBundle Authorization { get; }
    public Guid AttemptId => Authorization.AttemptId;
    public AttemptPhase Phase { get { lock (_gate) return _phase; } }

    /// <summary>Where a lap finish lies against the competition close, from its time evidence.</summary>
    public DeadlineView Deadline(LapTimeEvidence time)
    {
        // Unknown when either finish bound fails to parse as canonical ticks or when no computed
        // finish exists. The computed finish itself is not used in the comparison.
        if (!CanonicalUtcTicks.TryParse(time.FinishEarliestUtcTicks, out var earliest) ||
            !CanonicalUtcTicks.TryParse(time.FinishLatestUtcTicks, out var latest) ||
            time.ComputedFinishUtcTicks is null)
        {
            return DeadlineView.Unknown;
        }
        // The earliest and latest finish bounds are compared with the authorization's close
        // instant in UTC ticks. Any result other than before or after the close, including an
        // interval that straddles it, becomes Ambiguous.
        return AttemptTimeEvidence.ClassifyCandidateDeadline(earliest, latest, Authorization.ClosesAtUtc.UtcTicks) switch
        {
            AttemptTimeEvidence.DeadlineClassification.BeforeClose => DeadlineView.Open,
            AttemptTimeEvidence.DeadlineClassification.AfterClose => DeadlineView.Closed,
            _ => DeadlineView.Ambiguous
        };
    }

    public LapDisposition ClassifyLap(LapTimeEvidence time)
    {
        ArgumentNullException.ThrowIfNull(time);
        // The phase is read once, so a transition that happens during classification does not
        // change this lap's result.
        var phase = Phase;
        if (phase != AttemptPhase.Running)
        {
            // For example, Invalidated gives "attempt_invalidated" and Revoked gives
            // "attempt_revoked", while CompetitionClosed has its own fixed reason.
            return new(LapDispositionKind.Personal, [phase == AttemptPhase.CompetitionClosed ? "competition_closed" : "attempt_" + phase.ToString().ToLowerInvariant()]);
        }
        return Deadline(time) switch
        {
            DeadlineView.Open => new(LapDispositionKind.Competitive, []),
            DeadlineView.Closed => new(LapDispositionKind.Personal, ["lap_after_close"]),
            DeadlineView.Ambiguous => new(LapDispositionKind.NotEligible, ["deadline_ambiguous"]),
            _ => new(LapDispositionKind.NotEligible, time.AmbiguityReasons.Count == 0 ? ["time_evidence_unavailable"] : [.. time.AmbiguityReasons])
        };
    }

    /// <summary>The game exited: a running attempt finishes and publishes its best lap.</summary>
    public AttemptLifecycleDecision Exit() => Move(AttemptPhase.Finished, AttemptPhase.Running, AttemptPhase.CompetitionClosed);

    /// <summary>
    /// UserExit and Invalidated reuse Exit and Invalidate. Every reason not listed here, including
    /// any added later, falls through to Revoke.
    /// </summary>
    public AttemptLifecycleDecision CloseCompetition(AttemptCloseReason reason) => reason switch
    {
        AttemptCloseReason.Deadline => Move(AttemptPhase.CompetitionClosed, AttemptPhase.Running),
        AttemptCloseReason.UserExit => Exit(),
        AttemptCloseReason.Abandoned => Move(AttemptPhase.Abandoned, AttemptPhase.Running, AttemptPhase.CompetitionClosed),
        AttemptCloseReason.Invalidated => Invalidate(),
        _ => Revoke(reason)
    };

    /// <summary>Suspension, cancellation, account deletion or a proven revocation: nothing more is published.</summary>
    public AttemptLifecycleDecision Revoke(AttemptCloseReason reason) =>
        Move(AttemptPhase.Revoked, AttemptPhase.Running, AttemptPhase.CompetitionClosed, AttemptPhase.Finished);

    /// <summary>A lap broke a competitive condition: the attempt no longer competes.</summary>
    public AttemptLifecycleDecision Invalidate() => Move(AttemptPhase.Invalidated, AttemptPhase.Running, AttemptPhase.CompetitionClosed);

    private AttemptLifecycleDecision Move(AttemptPhase target, params AttemptPhase[] from)
    {
        lock (_gate)
        {
            // Transitions are not idempotent. For example, a second Exit from Finished is rejected
            // and returns Finished with no actions, so actions are never issued twice for one
            // move.
            if (!from.Contains(_phase))
            {
                return new(false, _phase, []);
            }
            var previous = _phase;
            _phase = target;
            return new(true, target, Actions(previous, target));
        }
    }

    /// <summary>
    /// A Finished reached from CompetitionClosed omits EvaluateAndPublishCandidate, because the
    /// close already requested it. Revoked and Invalidated only stop capture and restore
    /// preferences. Running is never a target, so it has no case.
    /// </summary>
    private static AttemptLifecycleAction[] Actions(AttemptPhase previous, AttemptPhase target) => target switch
    {
        AttemptPhase.CompetitionClosed => [AttemptLifecycleAction.EvaluateAndPublishCandidate, AttemptLifecycleAction.ActivateTransferHelper],
        AttemptPhase.Finished when previous == AttemptPhase.Running =>
            [AttemptLifecycleAction.EvaluateAndPublishCandidate, AttemptLifecycleAction.StopCompetitiveCapture,
                AttemptLifecycleAction.RestoreLaunchPreferences, AttemptLifecycleAction.ActivateTransferHelper],
        AttemptPhase.Finished => [AttemptLifecycleAction.StopCompetitiveCapture, AttemptLifecycleAction.RestoreLaunchPreferences, AttemptLifecycleAction.ActivateTransferHelper],
        AttemptPhase.Abandoned => [AttemptLifecycleAction.StopCompetitiveCapture, AttemptLifecycleAction.RestoreLaunchPreferences, AttemptLifecycleAction.RecordInterruption],
        _ => [AttemptLifecycleAction.StopCompetitiveCapture, AttemptLifecycleAction.RestoreLaunchPreferences]
    };
}
