using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Hands the next candidate ready to submit to the outbox, narrating the
/// decision durably BEFORE it is published: a crash in between re-derives
/// the same delivery, because both the id and the packaged bytes are
/// deterministic, so the outbox dedupes the retry.
/// </summary>
public static class CompetitiveSubmissionQueue
{
    public static async Task<ChallengeSubmissionPlan?> EnqueueNextAsync(
        LapTelemetryStore store,
        Microsoft.Data.Sqlite.SqliteConnection outbox,
        ChallengeSubmissionCoordinator coordinator,
        Guid attemptId,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(outbox);
        ArgumentNullException.ThrowIfNull(coordinator);
        // A null result means nothing is ready, and nothing is enqueued or marked.
        var candidate = await CompetitiveCandidateBook.NextToSubmitAsync(
            store, attemptId, nowUtc).ConfigureAwait(false);
        if (candidate is null) return null;
        var attempt = await store.GetCompetitiveAttemptAsync(attemptId)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Unknown competitive attempt.");
        // A candidate whose committed lap file is gone throws rather than being skipped.
        var file = await store.GetCompetitiveLapFileAsync(
            candidate.AttemptId, candidate.SegmentId, candidate.LapId)
            .ConfigureAwait(false)
            ?? throw new System.IO.InvalidDataException(
                "A candidate without its committed lap cannot be submitted.");
        // The outbox entry is written before the candidate is marked Queued. A crash in between
        // leaves it next to submit, so the next call rebuilds the same entry instead of losing it.
        var plan = await coordinator.EnqueueAsync(outbox,
            new ChallengeSubmissionContext(
                attempt.AccountId, attempt.ParticipantGeneration, attempt.ServiceOrigin),
            new ChallengeSubmissionCandidate(
                candidate.AttemptId, candidate.SegmentId, candidate.LapId,
                candidate.CaptureSequence, candidate.LapTimeMs, candidate.FinishTicks,
                file.PayloadDigestSha256, file.FileDigestSha256, file.RelativePath,
                file.CommittedAtUtc),
            improvesCurrentMark: true).ConfigureAwait(false);
        // Queued is set with no submission id, since none exists until the outbox delivers.
        await store.SetCompetitiveCandidateStateAsync(candidate.AttemptId,
            candidate.SegmentId, candidate.LapId, CompetitiveCandidateState.Queued,
            rejectionCodes: null, submissionId: null, nowUtc: nowUtc).ConfigureAwait(false);
        return plan;
    }
}
