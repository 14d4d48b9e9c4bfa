/*
 * Filters the lap candidates captured for one challenge attempt, ranks the eligible ones by
 * sporting mark, and reports the leading tie and whether the best lap beats the current mark.
 * Select runs each candidate through Validate, which collects every failing reason instead of
 * stopping at the first. Candidates with no reasons are sorted through SportTimeOrder, and the
 * others are returned with their reasons, keyed by lap id.
 */
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record ChallengeLapCandidate(
    Guid AttemptId,
    Guid SegmentId,
    Guid LapId,
    long CaptureSequence,
    int LapTimeMs,
    string ComputedFinishUtcTicks,
    bool ArtifactDurable,
    AcSportValidity SportValidity,
    bool CaptureComplete,
    bool TimeBeforeClose,
    bool SetupReproducible,
    IReadOnlyList<string> IneligibilityCodes);

public sealed record ChallengeCurrentMark(int LapTimeMs, string ComputedFinishUtcTicks);

public sealed record ChallengeCandidateSelection(
    IReadOnlyList<ChallengeLapCandidate> OrderedEligible,
    IReadOnlyList<ChallengeLapCandidate> BestSportingTie,
    bool ImprovesCurrentMark,
    IReadOnlyDictionary<Guid, IReadOnlyList<string>> Rejected);

public sealed class ChallengeCandidateSelector
{
    public ChallengeCandidateSelection Select(
        Guid attemptId,
        IReadOnlyList<ChallengeLapCandidate> candidates,
        ChallengeCurrentMark? currentMark,
        bool attemptInvalidated,
        IReadOnlySet<Guid>? individuallyRejectedLapIds = null)
    {
        if (attemptId == Guid.Empty) throw new ArgumentException("Attempt identity is required.", nameof(attemptId));
        ArgumentNullException.ThrowIfNull(candidates);
        var rejected = new Dictionary<Guid, IReadOnlyList<string>>();
        var eligible = new List<ChallengeLapCandidate>();
        foreach (var item in candidates)
        {
            var reasons = Validate(item, attemptId, attemptInvalidated, individuallyRejectedLapIds);
            if (reasons.Count == 0) eligible.Add(item);
            else rejected[item.LapId] = reasons;
        }
        // List.Sort is not stable, so candidates with equal marks may come out in any order
        // relative to each other.
        eligible.Sort(Compare);
        // TakeWhile stops at the first lap that differs from the leader, so the tie holds only the
        // run of equal marks that the sort placed at the front. Equality here means the same
        // milliseconds and the exact same ticks string.
        var tie = eligible.Count == 0 ? Array.Empty<ChallengeLapCandidate>() : [.. eligible.TakeWhile(item => SameSportingMark(item, eligible[0]))];
        // With no current mark, any eligible lap counts as an improvement. A lap equal to the mark
        // compares as 0 and does not improve it.
        var improves = eligible.Count > 0 && (currentMark is null || CompareMark(eligible[0].LapTimeMs, eligible[0].ComputedFinishUtcTicks, currentMark.LapTimeMs, currentMark.ComputedFinishUtcTicks) < 0);
        return new ChallengeCandidateSelection(eligible.ToArray(), tie, improves, rejected);
    }

    private static List<string> Validate(ChallengeLapCandidate value, Guid attemptId, bool invalidated, IReadOnlySet<Guid>? individuallyRejected)
    {
        var reasons = new List<string>();
        // Any identity or timing defect produces this single combined code.
        if (value.AttemptId != attemptId || value.SegmentId == Guid.Empty || value.LapId == Guid.Empty || value.CaptureSequence <= 0 || value.LapTimeMs <= 0 || !ValidTicks(value.ComputedFinishUtcTicks)) reasons.Add("candidate_identity_or_time_invalid");
        // An invalidated attempt rejects every candidate, even laps that are otherwise sound.
        if (invalidated) reasons.Add("attempt_invalidated");
        if (individuallyRejected is not null && individuallyRejected.Contains(value.LapId)) reasons.Add("candidate_rejected");
        if (!value.ArtifactDurable) reasons.Add("artifact_not_durable");
        if (value.SportValidity != AcSportValidity.Valid) reasons.Add("sport_validity_not_valid");
        if (!value.TimeBeforeClose) reasons.Add("time_not_before_close");
        if (!value.CaptureComplete) reasons.Add("capture_not_complete");
        if (!value.SetupReproducible) reasons.Add("setup_not_reproducible");
        // Caller-supplied codes are added after the built-in ones, and blank or whitespace codes
        // are dropped.
        reasons.AddRange(value.IneligibilityCodes.Where(code => !string.IsNullOrWhiteSpace(code)));
        // Ordinal Distinct keeps the first occurrence of each code in order, so a supplied code
        // that repeats a built-in one appears only once.
        return reasons.Distinct(StringComparer.Ordinal).ToList();
    }
    private static int Compare(ChallengeLapCandidate left, ChallengeLapCandidate right) => CompareMark(left.LapTimeMs, left.ComputedFinishUtcTicks, right.LapTimeMs, right.ComputedFinishUtcTicks);
    private static int CompareMark(int leftTime, string leftTicks, int rightTime, string rightTicks) => SportTimeOrder.Compare(new SportTime(leftTime, leftTicks), new SportTime(rightTime, rightTicks));
    private static bool SameSportingMark(ChallengeLapCandidate left, ChallengeLapCandidate right) => left.LapTimeMs == right.LapTimeMs && left.ComputedFinishUtcTicks == right.ComputedFinishUtcTicks;
    private static bool ValidTicks(string value) => CanonicalUtcTicks.IsCanonical(value);
}
