/*
 * Decides whether a lap crossing can be placed in UTC from one service time anchor. It returns
 * either a Qualified result with estimated, earliest and latest ticks, or an Ambiguous result with
 * one reason code. Anchors are narrowed to the attempt, then to the crossing's epoch, then to
 * qualified ones, then to those that respond before the crossing minus the correspondence margin.
 * The latest of these must pass round-trip and age limits before AttemptTimeEvidence computes the
 * window.
 */
using System.Numerics;

namespace SeldeVel.Shared.Challenges;

public static class LapTimeEvidenceCalculator
{
    public const string Revision = "estimated-finish-v1";

    public static LapTimeEvidence Evaluate(
        Guid attemptId,
        AttemptClockModel model,
        IReadOnlyList<ServiceTimeAnchor> anchors,
        CrossingQpcInterval crossing)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(anchors);
        ArgumentNullException.ThrowIfNull(crossing);
        // Missing identities throw as caller errors; every later problem returns Ambiguous
        // instead.
        if (attemptId == Guid.Empty ||
            string.IsNullOrWhiteSpace(model.ClockModelId))
            throw new ArgumentException(
                "Attempt and clock model identities are required.");

        var candidates = anchors.Where(item => item.AttemptId == attemptId)
            .ToArray();
        // All of the attempt's anchor ids go into every result, including rejected and off-epoch
        // anchors.
        var ids = candidates.Select(item => item.AnchorId).ToArray();
        LapTimeEvidence Ambiguous(Guid? anchor, string reason) =>
            new(LapTimeEvidenceStatus.Ambiguous, Revision,
                model.ClockModelId, anchor, ids, null, null, null, [reason]);
        if (!model.IsValid) return Ambiguous(null, "clock_model_bounds_missing");
        if (string.IsNullOrWhiteSpace(crossing.EpochId) ||
            crossing.Low < 0 || crossing.High < crossing.Low)
            return Ambiguous(null, "crossing_interval_invalid");
        var epochAnchors = candidates.Where(item =>
            string.Equals(item.EpochId, crossing.EpochId, StringComparison.Ordinal))
            .ToArray();
        if (epochAnchors.Length == 0)
            return Ambiguous(null, "epoch_not_reconciled");
        var qualified = epochAnchors.Where(item => item.Qualified).ToArray();
        if (qualified.Length == 0)
            return Ambiguous(null, "anchor_not_qualified");
        BigInteger CorrespondenceMargin(long frequency) =>
            AttemptClockModel.UtcTicksToQpcCeil(
                model.SourceToQpcCorrespondenceMarginUtcTicks,
                frequency);
        // Anchors with a non-positive frequency are dropped before the margin is computed.
        // BigInteger keeps Low minus margin from overflowing. For example, with Low 1000 and a
        // margin of 50, ResponseQpc must be 950 or less.
        var predecessors = qualified.Where(item =>
                item.QpcFrequency > 0 &&
                item.ResponseQpc <=
                    (BigInteger)crossing.Low - CorrespondenceMargin(item.QpcFrequency))
            .ToArray();
        if (predecessors.Length == 0) return Ambiguous(null, "no_anchor_before_crossing");
        // The latest response wins, and AnchorId breaks ties, so the chosen anchor does not depend
        // on input order.
        var anchor = predecessors
            .OrderBy(item => item.ResponseQpc)
            .ThenBy(item => item.AnchorId)
            .Last();
        var frequencyBigInteger = (BigInteger)anchor.QpcFrequency;
        var correspondenceBigInteger = CorrespondenceMargin(anchor.QpcFrequency);
        // The crossing is widened by the margin on both sides: Low 1000, High 1200 and margin 50
        // give 950 to 1250.
        var adjustedLow = (BigInteger)crossing.Low - correspondenceBigInteger;
        var adjusted = (BigInteger)crossing.High + correspondenceBigInteger;
        // Only the widened upper bound is checked against the long range.
        if (adjusted > long.MaxValue)
            return Ambiguous(null, "crossing_interval_invalid");
        // The round trip must be non-negative and no longer than MaxAnchorRoundTripMs in this
        // anchor's QPC units.
        if (anchor.ResponseQpc < anchor.RequestQpc ||
            anchor.ResponseQpc - anchor.RequestQpc >
                AttemptClockModel.MillisecondsToQpcFloor(
                    model.MaxAnchorRoundTripMs, frequencyBigInteger))
            return Ambiguous(anchor.AnchorId, "anchor_too_slow");
        // Age is measured from the anchor's response to the unwidened High.
        if ((BigInteger)crossing.High - (BigInteger)anchor.ResponseQpc >
            AttemptClockModel.MillisecondsToQpcFloor(
                model.MaxAnchorAgeMs, frequencyBigInteger))
            return Ambiguous(anchor.AnchorId, "anchor_too_old");
        if (!CanonicalUtcTicks.TryParse(
                anchor.ReceivedUtcTicks, out var receivedTicks) ||
            !CanonicalUtcTicks.TryParse(
                anchor.SentUtcTicks, out var sentTicks))
            return Ambiguous(anchor.AnchorId, "anchor_time_invalid");
        try
        {
            var window = AttemptTimeEvidence.CalculateCandidateWindow(
                new AttemptTimeEvidence.Inputs(
                    receivedTicks,
                    sentTicks,
                    anchor.RequestQpc,
                    anchor.ResponseQpc,
                    adjustedLow,
                    adjusted,
                    anchor.QpcFrequency,
                    model.MaxAbsRateErrorPpm,
                    model.ResolutionMarginUtcTicks),
                (BigInteger)crossing.Low + ((BigInteger)crossing.High - crossing.Low) / 2);
            return new LapTimeEvidence(LapTimeEvidenceStatus.Qualified,
                Revision, model.ClockModelId, anchor.AnchorId, ids,
                CanonicalUtcTicks.Format(window.EstimatedUtcTicks),
                CanonicalUtcTicks.Format(window.EarliestUtcTicks),
                CanonicalUtcTicks.Format(window.LatestUtcTicks),
                Array.Empty<string>());
        }
        catch (ArgumentOutOfRangeException)
        {
            return Ambiguous(anchor.AnchorId, "time_window_invalid");
        }
    }
}
