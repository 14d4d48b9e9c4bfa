/*
 * Drives the post-attempt summary dialog. RunAsync polls the injected lap loader and ranking
 * refresher every five seconds, for at most 24 rounds. Each round rewrites the lap rows and the
 * best-lap, result and estimate texts, and sets the ranking text once the server shows an improved
 * entry. It stops early when no lap is durable or queued, and stops quietly on cancellation. The
 * estimate places the best lap on the board captured before the attempt and is hidden once a
 * ranking exists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;

namespace SeldeVel.Client.ViewModels.Challenges;

/// <summary>One candidate lap the Agent recorded for the attempt, with its state (durable, queued, admitted, ...).</summary>
public sealed record LocalAttemptLap(int LapTimeMs, string State);

/// <summary>One row of the board as it stood before the attempt; <paramref name="Mine"/> marks the pilot's own entry.</summary>
public sealed record SummaryRival(long LapTimeMs, bool Mine);

public sealed record AttemptLapRow(int Number, string LapTimeText, string StateText, bool IsBest);

/// <summary>
/// The summary after a challenge attempt: the laps recorded locally, the best of them against the previous board,
/// and the ranking as the server confirms it. Follows both until every lap is decided or the dialog closes.
/// </summary>
public sealed partial class AttemptSummaryViewModel : ObservableObject
{
    private static readonly TimeSpan FollowInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 24 checks at 5 seconds bounds following to about two minutes, even if laps stay pending.
    /// </summary>
    private const int MaxChecks = 24;
    private static readonly string[] PendingStates = ["durable", "queued"];

    private readonly Func<CancellationToken, Task<IReadOnlyList<LocalAttemptLap>>> _loadLaps;
    private readonly Func<CancellationToken, Task<ChallengeMeDto?>> _refreshRanking;
    private readonly long? _previousLapTimeMs;
    private readonly IReadOnlyList<SummaryRival> _previousBoard;
    private readonly int _previousTotal;

    [ObservableProperty] private bool _isFollowing;
    [ObservableProperty] private string _bestLapText = string.Empty;
    [ObservableProperty] private string _resultText = string.Empty;
    [ObservableProperty] private string _estimateText = string.Empty;
    [ObservableProperty] private string _rankingText = string.Empty;

    public AttemptSummaryViewModel(
        Func<CancellationToken, Task<IReadOnlyList<LocalAttemptLap>>> loadLaps,
        Func<CancellationToken, Task<ChallengeMeDto?>> refreshRanking,
        long? previousLapTimeMs,
        IReadOnlyList<SummaryRival> previousBoard,
        int previousTotal)
    {
        _loadLaps = loadLaps ?? throw new ArgumentNullException(nameof(loadLaps));
        _refreshRanking = refreshRanking ?? throw new ArgumentNullException(nameof(refreshRanking));
        _previousLapTimeMs = previousLapTimeMs;
        _previousBoard = previousBoard ?? [];
        _previousTotal = previousTotal;
    }

    public ObservableCollection<AttemptLapRow> Laps { get; } = [];

    public bool HasLaps => Laps.Count > 0;

    public bool HasRanking => RankingText.Length > 0;

    public bool HasEstimate => EstimateText.Length > 0 && !HasRanking;

    partial void OnRankingTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasRanking));
        OnPropertyChanged(nameof(HasEstimate));
    }

    partial void OnEstimateTextChanged(string value) => OnPropertyChanged(nameof(HasEstimate));

    /// <summary>Reads the laps and the ranking until no lap waits for a decision, or until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        IsFollowing = true;
        try
        {
            for (var check = 0; check < MaxChecks; check++)
            {
                // ConfigureAwait(true) resumes on the captured context, so Laps and the bound
                // texts are changed on the context they were created on.
                var laps = await _loadLaps(cancellationToken).ConfigureAwait(true);
                ShowLaps(laps);
                ShowRanking(await _refreshRanking(cancellationToken).ConfigureAwait(true));
                // An empty lap list also has no pending lap, so it ends the run after one round.
                if (!laps.Any(lap => PendingStates.Contains(lap.State)))
                {
                    return;
                }

                await Task.Delay(FollowInterval, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // The dialog closed.
        }
        finally
        {
            IsFollowing = false;
        }
    }

    private void ShowLaps(IReadOnlyList<LocalAttemptLap> laps)
    {
        var best = laps.Count == 0 ? (int?)null : laps.Min(lap => lap.LapTimeMs);
        Laps.Clear();
        var bestShown = false;
        for (var index = 0; index < laps.Count; index++)
        {
            // Only the first lap equal to the minimum is flagged: for 90000, 89000, 89000 ms, row
            // 2 is best and row 3 is not.
            var isBest = !bestShown && laps[index].LapTimeMs == best;
            bestShown |= isBest;
            Laps.Add(new AttemptLapRow(index + 1, ChallengesViewModel.FormatLap(laps[index].LapTimeMs),
                Loc.T("challenges.summary.state." + laps[index].State), isBest));
        }

        OnPropertyChanged(nameof(HasLaps));
        if (best is not { } bestMs)
        {
            BestLapText = string.Empty;
            ResultText = Loc.T("challenges.summary.noLaps");
            EstimateText = string.Empty;
            return;
        }

        BestLapText = ChallengesViewModel.FormatLap(bestMs);
        // With no previous time the text says first time. A strictly faster best gives the gain:
        // previous 92000 ms and best 91500 ms pass 500 ms. An equal or slower best repeats the
        // previous time.
        ResultText = _previousLapTimeMs switch
        {
            null => Loc.T("challenges.summary.firstTime"),
            { } previous when bestMs < previous => Loc.T("challenges.summary.improved", ChallengesViewModel.FormatLap(previous - bestMs)),
            { } previous => Loc.T("challenges.summary.notImproved", ChallengesViewModel.FormatLap(previous)),
        };
        // No estimate when the pilot already held an equal or better time, since the board would
        // not change.
        if (_previousLapTimeMs is { } own && own <= bestMs)
        {
            EstimateText = string.Empty;
            return;
        }

        // Where the best lap would stand on the board as it was before the attempt.
        var ahead = _previousBoard.Count(rival => !rival.Mine && rival.LapTimeMs <= bestMs);
        // A first-timer adds a row to the board. Example: rivals at 88000, 89500 and 91000 with a
        // best of 89500 give ahead 2 (ties count ahead), so position 3; with a previous total of 3
        // the text reads 3 of 4. Math.Max keeps the total from falling below the position.
        var total = _previousLapTimeMs is null ? _previousTotal + 1 : _previousTotal;
        EstimateText = Loc.T("challenges.summary.estimate", ahead + 1, Math.Max(total, ahead + 1));
    }

    private void ShowRanking(ChallengeMeDto? me)
    {
        // Ignores a missing entry and an entry no faster than the previous time, so RankingText
        // only shows a confirmed improvement and otherwise keeps its last value.
        if (me?.Entry is not { } entry || (_previousLapTimeMs is { } previous && entry.LapTimeMs >= previous))
        {
            return;
        }

        // A zero or negative delta is shown as the leader label instead of a delta.
        RankingText = Loc.T("challenges.summary.ranking", entry.Position, ChallengesViewModel.FormatLap(entry.LapTimeMs),
            entry.DeltaToLeaderMs > 0 ? ChallengesViewModel.FormatDelta(entry.DeltaToLeaderMs) : Loc.T("challenges.detail.leader"));
    }
}
