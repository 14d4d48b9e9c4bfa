/*
 * Turns a lap's setup moments into a presentation in which each moment becomes an option, with
 * reproduce and submit flags derived from a single blocking reason each. Build sorts the moments
 * by stage and then ordinal, and rejects a lap with more than one initial or final moment. It
 * evaluates every moment against the same input and summarises which stages carry a payload.
 * History only counts as complete when the input marks it exhaustive and coverage is complete.
 */
namespace SeldeVel.Shared.Challenges;

public sealed record LapSetupPresentation(
    IReadOnlyList<LapSetupOptionView> Options,
    LapSetupOptionView Default,
    bool HasInitial,
    bool HasFinal,
    int HistoryCount,
    bool HistoryComplete,
    LapSetupCoverage Coverage);

public static class LapSetupPresentationPolicy
{
    public static LapSetupPresentation Build(LapSetupPresentationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Null moments become an empty list, which gives no options, a null default and a history
        // count of zero.
        var moments = (input.Moments ?? Array.Empty<LapSetupMoment>()).OrderBy(item => item.Stage).ThenBy(item => item.Ordinal).ToList();
        if (moments.Count(item => item.Stage == LapSetupStage.Initial) > 1 ||
            moments.Count(item => item.Stage == LapSetupStage.Final) > 1)
            throw new ArgumentException("A lap has at most one initial and one final setup moment.", nameof(input));
        var options = moments.Select(moment => Evaluate(moment, input)).ToList();
        // The default is the initial moment's option only when that moment has a payload;
        // otherwise it is null.
        var defaultOption = options.FirstOrDefault(item => item.Moment.Stage == LapSetupStage.Initial && item.Moment.HasPayload);
        var historyCount = moments.Count(item => item.Stage == LapSetupStage.History);
        return new(
            options,
            defaultOption,
            moments.Any(item => item.Stage == LapSetupStage.Initial && item.HasPayload),
            moments.Any(item => item.Stage == LapSetupStage.Final && item.HasPayload),
            historyCount,
            input.HistoryExhaustive && input.Coverage == LapSetupCoverage.Complete,
            input.Coverage);
    }

    private static LapSetupOptionView Evaluate(LapSetupMoment moment, LapSetupPresentationInput input)
    {
        var reproductionBlock = LapSetupBlock.None;
        var submissionBlock = LapSetupBlock.None;
        // The checks run in order and the first match wins, so a history moment without a payload
        // reports NoPayload, not NotAFullSetup. Each earlier branch blocks reproduction and
        // submission alike.
        if (!moment.HasPayload)
            reproductionBlock = submissionBlock = LapSetupBlock.NoPayload;
        else if (moment.Stage == LapSetupStage.History)
            reproductionBlock = submissionBlock = LapSetupBlock.NotAFullSetup;
        else if (input.Coverage == LapSetupCoverage.Conflict)
            reproductionBlock = submissionBlock = LapSetupBlock.CoverageConflict;
        else if (input.ConnectorStatus != Setups.SetupConnectorStatus.Available)
            reproductionBlock = submissionBlock = LapSetupBlock.ConnectorUnavailable;
        else if (moment.Stage != LapSetupStage.Initial || !input.InitialReproductionValid)
            submissionBlock = LapSetupBlock.ReproductionNotValid;
        return new(
            moment,
            reproductionBlock == LapSetupBlock.None,
            reproductionBlock,
            submissionBlock == LapSetupBlock.None,
            submissionBlock);
    }
}
