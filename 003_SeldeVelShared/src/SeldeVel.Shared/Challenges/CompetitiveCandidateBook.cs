/*
 * Picks the next stored competitive lap candidate of an attempt to submit and records the outcome
 * of a decision about it, all through LapTelemetryStore. A caller gets a candidate from
 * NextToSubmitAsync, then passes the decision to ApplyDecisionAsync, whose CandidateAdvance says
 * whether to ask for another. The methods share state only via the store: the "terminated" phase
 * written on termination makes NextToSubmitAsync return null, and the recorded admitted mark is
 * what later candidates are measured against.
 */
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Shared.Challenges;

public static class CompetitiveCandidateBook
{
    public static async Task<CompetitiveCandidateRecord?> NextToSubmitAsync(
        LapTelemetryStore store,
        Guid attemptId,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(store);
        var attempt = await store.GetCompetitiveAttemptAsync(attemptId).ConfigureAwait(false);
        // A missing attempt, or one already terminated, has nothing left to submit.
        if (attempt is null || attempt.Phase == "terminated")
        {
            return null;
        }
        var candidates = await store.ListCompetitiveCandidatesAsync(attemptId)
            .ConfigureAwait(false);
        // Any Queued candidate blocks selection entirely; the caller gets null until none remain
        // queued.
        if (candidates.Any(item => item.State == CompetitiveCandidateState.Queued))
        {
            return null;
        }
        // Durable candidates are sorted by SportTimeOrder on lap time and finish ticks, with
        // capture sequence breaking ties, so the earliest-ordered time is tried first.
        var durable = candidates
            .Where(item => item.State == CompetitiveCandidateState.Durable)
            .OrderBy(item => item, Comparer<CompetitiveCandidateRecord>.Create(
                (left, right) => SportTimeOrder.Compare(
                    new SportTime(left.LapTimeMs, left.FinishTicks),
                    new SportTime(right.LapTimeMs, right.FinishTicks))))
            .ThenBy(item => item.CaptureSequence)
            .ToList();
        foreach (var candidate in durable)
        {
            // Without both parts of a best admitted mark, the first durable candidate is returned
            // unchecked.
            if (attempt.BestAdmittedLapTimeMs is { } admitted
                && attempt.BestAdmittedFinishTicks is { } admittedTicks)
            {
                var ordering = SportTimeOrder.Compare(
                    new SportTime(candidate.LapTimeMs, candidate.FinishTicks),
                    new SportTime(admitted, admittedTicks));
                // A candidate that does not order strictly before the admitted mark is marked
                // NotImproved in the store and skipped. If the first candidate orders before the
                // mark, it is returned and the rest stay Durable. If every candidate ties or
                // orders after the mark, all become NotImproved and the method ends with null.
                if (ordering >= 0)
                {
                    await store.SetCompetitiveCandidateStateAsync(
                            attemptId,
                            candidate.SegmentId,
                            candidate.LapId,
                            CompetitiveCandidateState.NotImproved,
                            null,
                            null,
                            nowUtc)
                        .ConfigureAwait(false);
                    continue;
                }
            }
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Writes the candidate's new state for a decision and reports how the caller should proceed;
    /// rejection codes fall back to the single decision reason when the list is empty.
    /// </summary>
    public static async Task<CandidateAdvance> ApplyDecisionAsync(
        LapTelemetryStore store,
        CompetitiveCandidateRecord candidate,
        SubmissionDecision decision,
        IReadOnlyList<string> rejectionCodes,
        Guid? submissionId,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(rejectionCodes);
        // Updates this candidate's row with the given state and codes, stamping the same
        // submission id and time on every branch.
        Task Update(CompetitiveCandidateState state, IReadOnlyList<string>? codes)
            => store.SetCompetitiveCandidateStateAsync(
                candidate.AttemptId,
                candidate.SegmentId,
                candidate.LapId,
                state,
                codes,
                submissionId,
                nowUtc);
        switch (decision.Disposition)
        {
            // Admission moves the candidate to Admitted and records its time as the attempt's new
            // mark, which NextToSubmitAsync compares against.
            case SubmissionDisposition.Admitted:
                await Update(CompetitiveCandidateState.Admitted, null).ConfigureAwait(false);
                await store.RecordAdmittedMarkAsync(
                        candidate.AttemptId,
                        candidate.LapTimeMs,
                        candidate.FinishTicks)
                    .ConfigureAwait(false);
                return new CandidateAdvance(AttemptTerminated: false, NextCandidateRequired: true);
            case SubmissionDisposition.RejectedIndividually:
                await Update(
                        CompetitiveCandidateState.Rejected,
                        rejectionCodes.Count > 0 ? rejectionCodes : [decision.Reason])
                    .ConfigureAwait(false);
                return new CandidateAdvance(AttemptTerminated: false, NextCandidateRequired: true);
            // Termination rejects this candidate, then sets the attempt phase and blocks pending
            // candidates; the phase write is what makes later NextToSubmitAsync calls return null.
            case SubmissionDisposition.TerminateAttempt:
                await Update(
                        CompetitiveCandidateState.Rejected,
                        rejectionCodes.Count > 0 ? rejectionCodes : [decision.Reason])
                    .ConfigureAwait(false);
                await store.SetCompetitiveAttemptPhaseAsync(
                        candidate.AttemptId,
                        "terminated",
                        decision.Reason,
                        nowUtc)
                    .ConfigureAwait(false);
                await store.BlockPendingCompetitiveCandidatesAsync(
                        candidate.AttemptId,
                        "attempt_terminated",
                        nowUtc)
                    .ConfigureAwait(false);
                return new CandidateAdvance(AttemptTerminated: true, NextCandidateRequired: false);
            // NotImproved also records the candidate's time as the mark, as Admitted does.
            case SubmissionDisposition.NotImproved:
                await Update(CompetitiveCandidateState.NotImproved, null).ConfigureAwait(false);
                await store.RecordAdmittedMarkAsync(
                        candidate.AttemptId,
                        candidate.LapTimeMs,
                        candidate.FinishTicks)
                    .ConfigureAwait(false);
                return new CandidateAdvance(AttemptTerminated: false, NextCandidateRequired: true);
            // Any other disposition leaves the store untouched and asks for neither termination
            // nor another candidate.
            default:
                return new CandidateAdvance(AttemptTerminated: false, NextCandidateRequired: false);
        }
    }
}
