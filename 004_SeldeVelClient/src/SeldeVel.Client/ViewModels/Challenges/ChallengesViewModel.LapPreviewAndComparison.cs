/*
 * Builds the numeric half of the entry card. After the detail loads, LoadPreviewAsync imports the
 * entry's lap, decimates its frames into a LapPreview and preview traces, and lists lap statistics
 * only for channels the lap carries. Starting from that imported lap, ToggleComparisonAsync
 * fetches the caller's own entry lap, caching it in _mineLap per challenge and entry version.
 * BuildComparison then resamples both laps onto one distance grid for the time delta and speed
 * plots. The file also derives sector rows against the leader and the caller, previous and next
 * navigation over BoardRows, and grouped setup fields from a builder the host supplies. As in the
 * detail half, async steps drop results once _detailVersion has moved.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.ViewModels.Challenges;

/// <summary>
/// Second half of the card UI: unit conversion, comparison with <em>my</em> stored
/// lap, mark navigation and the grouped setup display.
/// </summary>
public partial class ChallengesViewModel
{
    /// <summary>
    /// The upper bound for decimated preview samples and the exact number of comparison grid
    /// points.
    /// </summary>
    public const int PreviewPoints = 720;

    /// <summary>
    /// Compared with throttle values; the pedals trace plots these inputs on a 0 to 1 scale.
    /// </summary>
    private const double FullThrottleThreshold = 0.98;

    private const double BrakingThreshold = 0.05;

    /// <summary>
    /// The card's lap as imported by the preview. OpenAnalysisAsync reuses it, and
    /// ToggleComparisonAsync needs it as the other lap. ResetPreview clears it.
    /// </summary>
    private ImportedChallengeLap? _importedLap;

    [ObservableProperty]
    private LapPreview? _preview;

    [ObservableProperty]
    private bool _isPreviewLoading;

    [ObservableProperty]
    private string _previewStatusText = string.Empty;

    [ObservableProperty]
    private LapDto? _lapSummary;

    [ObservableProperty]
    private string _comparisonStatusText = string.Empty;

    /// <summary>Converts semantic fuel values for display only; goal evaluation must not use it.</summary>
    public Func<double, string> FormatFuel { get; set; } =
        liters => $"{liters:F2} " + "L";

    /// <summary>Converts semantic speed values for display only; goal evaluation must not use it.</summary>
    public Func<double, string> FormatSpeed { get; set; } =
        kmh => $"{kmh:0} " + "km/h";

    /// <summary>
    /// Metric summary rows straight from the measurement calculator and fixed
    /// localization keys.
    /// </summary>
    public ObservableCollection<LapStatRow> LapStatRows { get; } = new();

    /// <summary>
    /// Rebuilt by ShowLapData from decimated frames; cleared by ClearLapData.
    /// </summary>
    public ObservableCollection<PreviewTrace> PreviewTraces { get; } = new();

    public ObservableCollection<DetailSectorItem> DetailSectors { get; } = new();

    public bool HasLapData => LapStatRows.Count > 0;

    /// <summary>
    /// Injected by the host: looks the artifact up locally and shows the retained
    /// Setups view selected, without ever applying it.
    /// </summary>
    public Action<Guid>? OpenSetupInLibrary { get; set; }
    /// <summary>
    /// Filled by RebuildDetailSummary, one item per sector of the shown entry.
    /// </summary>
    public bool HasDetailSectors => DetailSectors.Count > 0;

    public string DetailPositionText =>
        Detail is null ? string.Empty : $"#{Detail.Result.Position}";

    public string DetailLapTimeText =>
        Detail is null ? string.Empty : FormatLap(Detail.Result.LapTimeMs);

    /// <summary>
    /// A delta to the leader of zero or less marks the entry as leader, ties included.
    /// </summary>
    public bool DetailIsLeader => Detail is { Result.DeltaToLeaderMs: <= 0 };

    /// <summary>
    /// Leaders get the leader text. Others get a "+" lap time, so a delta of 1,234 ms shows as
    /// "+1.234".
    /// </summary>
    public string DetailDeltaText => Detail switch
    {
        null => string.Empty,
        { Result.DeltaToLeaderMs: <= 0 } => Loc.T("challenges.detail.leader"),
        var ok => FormatDelta(ok.Result.DeltaToLeaderMs),
    };

    public string DetailDateText => Detail is null
        ? string.Empty
        : Detail.Result.AchievedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public string DetailRankingText => Detail?.RankingStatus switch
    {
        "official" => Loc.T("challenges.official"),
        "provisional" => Loc.T("challenges.provisional"),
        _ => string.Empty,
    };

    /// <summary>
    /// Joins the car and track texts that are not blank with " · ". If one is missing, the other
    /// shows alone with no separator.
    /// </summary>
    public string DetailVehicleText => SelectedChallenge is null
        ? string.Empty
        : string.Join(" · ", new[] { SelectedChallenge.CarText, SelectedChallenge.TrackText }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

    public string PreviewMaxSpeedText =>
        Preview is null ? string.Empty : FormatSpeed(Preview.MaxSpeedKmh);

    public string PreviewAverageSpeedText =>
        Preview is null ? string.Empty : FormatSpeed(Preview.AverageSpeedKmh);

    public string PreviewFullThrottleText =>
        Preview is null ? string.Empty : Preview.FullThrottleRatio.ToString("P0", CultureInfo.CurrentCulture);

    public string PreviewBrakingText =>
        Preview is null ? string.Empty : Preview.BrakingRatio.ToString("P0", CultureInfo.CurrentCulture);

    public bool HasPreview => Preview is not null;

    public bool PreviewHasPedals => Preview?.HasPedals == true;

    public bool PreviewNoPedals => Preview?.HasPedals == false;

    public bool HasPreviewStatus => !string.IsNullOrEmpty(PreviewStatusText);

    /// <summary>File-free cards show a hint and the library command.</summary>
    public bool ShowNoSetupHint =>
        Detail is not null && !IsDetailAnonymized && !ActionsRevoked && !OffersSetup;

    public bool CanOpenSavedSetup => _savedSetup is not null && OpenSetupInLibrary is not null;

    /// <summary>Ordered setup fields of the current copy, grouped by their relation id.</summary>
    public Func<ChallengeSetupCopy, IReadOnlyList<object>>? SetupFieldsBuilder { get; set; }

    public bool HasSetupFields => SetupFieldGroups.Count > 0;

    private MyEntryDto? MineEntry => Me?.Entry;

    /// <summary>
    /// True only when the caller has an entry and the open card is a different entry version, so
    /// the caller's own card never compares with itself.
    /// </summary>
    public bool HasMineReference => Detail is not null && MineEntry is not null
        && MineEntry.EntryVersionId != Detail.Result.EntryVersionId;

    /// <summary>
    /// Differences to the caller are hidden when the caller is in first place.
    /// </summary>
    public bool ShowMineDifferences => HasMineReference && MineEntry!.Position != 1;

    /// <summary>
    /// Card time minus the caller's time. With 92,500 ms against 93,000 ms the difference is −500,
    /// which shows as "−0.500" with the Faster trend.
    /// </summary>
    public string DetailVsMineText =>
        HasMineReference ? SignedDifference(Detail!.Result.LapTimeMs - MineEntry!.LapTimeMs).Text : string.Empty;

    public SectorTrend DetailVsMineTrend =>
        HasMineReference ? SignedDifference(Detail!.Result.LapTimeMs - MineEntry!.LapTimeMs).Trend : SectorTrend.None;

    /// <summary>
    /// Uses the Unicode minus sign for negative values and formats the absolute value with
    /// FormatLap. Zero gives "=" with Same, a negative value Faster, and a positive value Slower.
    /// </summary>
    private static (string Text, SectorTrend Trend) SignedDifference(long milliseconds) =>
        milliseconds == 0
            ? ("=", SectorTrend.Same)
            : ((milliseconds > 0 ? "+" : "−") + FormatLap(Math.Abs(milliseconds)),
                milliseconds < 0 ? SectorTrend.Faster : SectorTrend.Slower);

    /// <summary>
    /// Linear search of the loaded rows by EntryVersionId. Returns −1 when there is no detail or
    /// the entry is not among the rows loaded so far.
    /// </summary>
    private int DetailRowIndex
    {
        get
        {
            if (Detail is null)
            {
                return -1;
            }

            for (var i = 0; i < BoardRows.Count; i++)
            {
                if (BoardRows[i].Row.EntryVersionId == Detail.Result.EntryVersionId)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// Previous needs a row above the current one; the first row and an unlisted entry get no
    /// previous.
    /// </summary>
    public bool CanOpenPreviousMark => DetailRowIndex > 0 && !IsDetailBusy;

    /// <summary>
    /// Next needs the current row to be listed and not last. With 20 rows, index 19 has no next.
    /// </summary>
    public bool CanOpenNextMark => DetailRowIndex >= 0 && DetailRowIndex < BoardRows.Count - 1 && !IsDetailBusy;

    /// <summary>
    /// Passes a 1-based position and the loaded row count, so index 0 of 20 rows gives 1 and 20.
    /// </summary>
    public string DetailIndexText => DetailRowIndex < 0
        ? string.Empty
        : Loc.T("challenges.detail.indexOf", DetailRowIndex + 1, BoardRows.Count);

    /// <summary>
    /// OpenDetailAsync closes the current card first, so the neighbour opens with fresh version,
    /// preview and comparison state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenPreviousMark))]
    private Task OpenPreviousMarkAsync() => OpenDetailAsync(BoardRows[DetailRowIndex - 1]);

    [RelayCommand(CanExecute = nameof(CanOpenNextMark))]
    private Task OpenNextMarkAsync() => OpenDetailAsync(BoardRows[DetailRowIndex + 1]);

    public bool HasComparison => Comparison is not null;

    public bool HasComparisonStatus => !string.IsNullOrEmpty(ComparisonStatusText);

    /// <summary>
    /// A comparison needs the caller's separate entry and a built preview of the card's lap. It is
    /// hidden once actions are revoked.
    /// </summary>
    public bool OffersComparison =>
        HasMineReference && Preview is not null && !ActionsRevoked;

    /// <summary>
    /// Also needs _importedLap, because the card's frames for the comparison come from that field.
    /// </summary>
    public bool CanToggleComparison =>
        OffersComparison && !IsDetailBusy && !IsComparing && _importedLap is not null;

    public string ComparisonButtonText =>
        Loc.T(HasComparison ? "challenges.detail.compare.hide" : "challenges.detail.compare.show");

    /// <summary>
    /// The format has three sections: positive, negative and zero. 1.2345 shows as "+1.235", −0.2
    /// as "−0.200", and 0 as "0.000".
    /// </summary>
    public string ComparisonFinalText => Comparison is null
        ? string.Empty
        : Loc.T(
            "challenges.detail.compare.final",
            Comparison.FinalDeltaSeconds.ToString("+0.000;−0.000;0.000", CultureInfo.CurrentCulture));

    public string ComparisonRangeText => Comparison is null
        ? string.Empty
        : Loc.T("challenges.detail.compare.range", Comparison.LimitSeconds.ToString("0.0", CultureInfo.CurrentCulture));

    /// <summary>
    /// The delta axis is symmetric around zero at ± the comparison limit.
    /// </summary>
    public double ComparisonMinimum => Comparison is null ? 0 : -Comparison.LimitSeconds;

    public double ComparisonMaximum => Comparison?.LimitSeconds ?? 0;

    /// <summary>
    /// Both speed arrays always hold PreviewPoints samples when a comparison exists, so Max always
    /// has data.
    /// </summary>
    public double ComparisonSpeedMaximum => Comparison is null
        ? 0
        : Math.Max(Comparison.OtherSpeed.Max(), Comparison.MineSpeed.Max());

    partial void OnComparisonChanged(LapComparison? value)
    {
        foreach (var name in new[]
                 {
                     nameof(HasComparison), nameof(ComparisonButtonText), nameof(ComparisonFinalText),
                     nameof(ComparisonRangeText), nameof(ComparisonMinimum), nameof(ComparisonMaximum),
                     nameof(ComparisonSpeedMaximum),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// CanToggleComparison reads IsComparing, and NotifyExtras re-raises it together with the
    /// command state.
    /// </summary>
    partial void OnIsComparingChanged(bool value) => NotifyExtras();

    partial void OnComparisonStatusTextChanged(string value) => OnPropertyChanged(nameof(HasComparisonStatus));

    partial void OnPreviewChanged(LapPreview? value)
    {
        foreach (var name in new[]
                 {
                     nameof(HasPreview), nameof(PreviewHasPedals), nameof(PreviewNoPedals),
                     nameof(PreviewMaxSpeedText), nameof(PreviewAverageSpeedText),
                     nameof(PreviewFullThrottleText), nameof(PreviewBrakingText),
                 })
        {
            OnPropertyChanged(name);
        }

        // OffersComparison and CanToggleComparison read Preview, so the extras are re-raised as
        // well.
        NotifyExtras();
    }

    /// <summary>
    /// CanOpenAnalysis reads IsPreviewLoading, so the command is re-evaluated when loading starts
    /// or ends.
    /// </summary>
    partial void OnIsPreviewLoadingChanged(bool value) => OpenAnalysisCommand.NotifyCanExecuteChanged();

    partial void OnPreviewStatusTextChanged(string value) => OnPropertyChanged(nameof(HasPreviewStatus));

    /// <summary>
    /// Re-raises only the two preview speed texts after FormatSpeed has been swapped. LapStatRows
    /// and PreviewTraces keep the texts they were built with.
    /// </summary>
    public void RefreshUnits()
    {
        OnPropertyChanged(nameof(PreviewMaxSpeedText));
        OnPropertyChanged(nameof(PreviewAverageSpeedText));
    }

    /// <summary>
    /// Sector differences against the leader use the first row in position 1 that is not this
    /// entry, so a card that is itself the leader normally gets no leader column. A reference with
    /// a different sector count also leaves its column blank. Example: sectors 30,000 and 31,000 ms
    /// against leader 29,500 and 31,200 give "+0.500" Slower and "−0.200" Faster.
    /// </summary>
    private void RebuildDetailSummary()
    {
        DetailSectors.Clear();
        if (Detail is { } detail)
        {
            var leaderSectors = BoardRows
                .FirstOrDefault(row => row.Position == 1 && row.Row.EntryVersionId != detail.Result.EntryVersionId)
                ?.Row.SectorsMs;
            var sectors = detail.Result.SectorsMs;
            var mineSectors = ShowMineDifferences ? MineEntry!.SectorsMs : null;
            for (var i = 0; i < sectors.Count; i++)
            {
                var (leaderText, leaderTrend) = leaderSectors is not null && leaderSectors.Count == sectors.Count
                    ? SignedDifference(sectors[i] - leaderSectors[i])
                    : (string.Empty, SectorTrend.None);
                var (mineText, mineTrend) = mineSectors is not null && mineSectors.Count == sectors.Count
                    ? SignedDifference(sectors[i] - mineSectors[i])
                    : (string.Empty, SectorTrend.None);
                DetailSectors.Add(new DetailSectorItem(
                    $"S{i + 1}", FormatLap(sectors[i]), leaderText, leaderTrend, mineText, mineTrend));
            }
        }

        NotifyExtras();
        foreach (var name in new[]
                 {
                     nameof(HasDetailSectors), nameof(DetailPositionText), nameof(DetailLapTimeText),
                     nameof(DetailIsLeader), nameof(DetailDeltaText), nameof(DetailDateText),
                     nameof(DetailRankingText), nameof(DetailVehicleText), nameof(ShowNoSetupHint),
                     nameof(CanOpenSavedSetup),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Clears the imported lap, the comparison and the setup groups, but keeps _mineLap, so the
    /// caller's cached lap survives a change of card.
    /// </summary>
    private void ResetPreview()
    {
        _importedLap = null;
        ResetExtras();
        Preview = null;
        IsPreviewLoading = false;
        PreviewStatusText = string.Empty;
        ClearLapData();
    }

    private async Task LoadPreviewAsync(int version, EntryDetailDto detail)
    {
        // Anonymized entries and entries without telemetry get no preview and no status text.
        if (_references is null || detail.Result.Anonymized || !ChallengeReferenceService.OffersTelemetry(detail))
        {
            return;
        }

        IsPreviewLoading = true;
        PreviewStatusText = string.Empty;
        try
        {
            var outcome = await _references.ImportLapAsync(detail).ConfigureAwait(true);
            if (version != _detailVersion)
            {
                return;
            }

            if (!outcome.Ok || outcome.Value is null)
            {
                // A failed import only sets the preview status. Actions stay available and no
                // notifier is called.
                PreviewStatusText = Loc.T("challenges.detail.preview.unavailable");
                return;
            }

            // _importedLap is assigned before Preview, so the NotifyExtras raised by the Preview
            // change already sees it when CanToggleComparison is evaluated.
            _importedLap = outcome.Value;
            Preview = BuildPreview(outcome.Value.Pack.Frames, outcome.Value.AvailableChannelIds);
            // The lap time is passed to LapSummaryCalculator as an int.
            ShowLapData(outcome.Value, (int)detail.Result.LapTimeMs);
            OpenAnalysisCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            if (version == _detailVersion)
            {
                IsPreviewLoading = false;
            }
        }
    }

    private void ClearLapData()
    {
        LapSummary = null;
        LapStatRows.Clear();
        PreviewTraces.Clear();
        OnPropertyChanged(nameof(HasLapData));
    }

    /// <summary>
    /// Has checks ExtendedChannelIds and Core checks AvailableChannelIds, both case-sensitively.
    /// The preview builders below match channel ids ignoring case.
    /// </summary>
    private void ShowLapData(ImportedChallengeLap lap, int lapTimeMs)
    {
        bool Has(string id) => lap.ExtendedChannelIds.Contains(id, StringComparer.Ordinal);
        bool Core(string id) => lap.AvailableChannelIds.Contains(id, StringComparer.Ordinal);
        string Number(double value, string format) => value.ToString(format, CultureInfo.CurrentCulture);

        ClearLapData();
        var frames = lap.Pack.Frames;
        var summary = LapSummaryCalculator.FromFrames(frames, lapTimeMs, true);
        // A null summary leaves the list empty; ClearLapData has already raised HasLapData as
        // false.
        if (summary is null)
        {
            return;
        }

        // Top speed is always listed. Every later row appears only when its channels are present,
        // so a lap without rpm or fuel simply has fewer rows.
        LapStatRows.Add(new LapStatRow(Loc.T("diary.colTopSpeed"), FormatSpeed(summary.MaxSpeedKmh)));
        if (Core("rpm"))
        {
            LapStatRows.Add(new LapStatRow(Loc.T("challenges.detail.maxRpm"), Number(summary.MaxRpm, "0")));
        }

        if (Core("accLateral"))
        {
            LapStatRows.Add(new LapStatRow(Loc.T("diary.colGLat"), Number(summary.MaxGLateral, "0.00") + " G"));
        }

        if (Core("accLongitudinal"))
        {
            LapStatRows.Add(new LapStatRow(Loc.T("diary.colGBrake"), Number(summary.MaxGBraking, "0.00") + " G"));
        }

        if (Core("throttle") && Core("brake"))
        {
            LapStatRows.Add(new LapStatRow(Loc.T("diary.colAvgInputs"), $"{summary.AvgThrottle:P0} / {summary.AvgBrake:P0}"));
        }

        if (Has("fuel"))
        {
            LapStatRows.Add(new LapStatRow(Loc.T("diary.colFuelStart"), FormatFuel(summary.FuelAtStart)));
            LapStatRows.Add(new LapStatRow(Loc.T("diary.colFuelUsed"), FormatFuel(summary.FuelConsumed)));
            LapStatRows.Add(new LapStatRow(Loc.T("diary.colFuelLeft"), FormatFuel(summary.RemainingFuel)));
        }

        if (Has("turboBoost"))
        {
            LapStatRows.Add(new LapStatRow(Loc.T("diary.colTurbo"), Number(summary.TurboBoostAtEnd, "0.00")));
        }

        foreach (var trace in BuildPreviewTraces(frames, lap.AvailableChannelIds, FormatSpeed))
        {
            PreviewTraces.Add(trace);
        }

        // LapSummary and HasLapData are published last, after all rows and traces are added.
        LapSummary = summary;
        OnPropertyChanged(nameof(HasLapData));
    }

    /// <summary>
    /// One place for the flags that depend on Me, BoardRows, Preview, comparison state and setup
    /// groups. Anything that changes one of these calls it.
    /// </summary>
    private void NotifyExtras()
    {
        foreach (var name in new[]
                 {
                     nameof(HasMineReference), nameof(ShowMineDifferences), nameof(DetailVsMineText),
                     nameof(DetailVsMineTrend), nameof(CanOpenPreviousMark), nameof(CanOpenNextMark),
                     nameof(DetailIndexText), nameof(OffersComparison), nameof(CanToggleComparison),
                     nameof(ComparisonButtonText), nameof(HasSetupFields),
                 })
        {
            OnPropertyChanged(name);
        }

        OpenPreviousMarkCommand.NotifyCanExecuteChanged();
        OpenNextMarkCommand.NotifyCanExecuteChanged();
        ToggleComparisonCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clearing the comparison here raises its own property block through OnComparisonChanged.
    /// </summary>
    private void ResetExtras()
    {
        Comparison = null;
        IsComparing = false;
        ComparisonStatusText = string.Empty;
        SetupFieldGroups.Clear();
    }

    /// <summary>
    /// Without a SetupFieldsBuilder, or when it returns null, the groups stay empty and
    /// HasSetupFields turns false.
    /// </summary>
    private void FillSetupFields(ChallengeSetupCopy copy)
    {
        SetupFieldGroups.Clear();
        var groups = SetupFieldsBuilder?.Invoke(copy);
        if (groups is not null)
        {
            foreach (var group in groups)
            {
                SetupFieldGroups.Add(group);
            }
        }

        OnPropertyChanged(nameof(HasSetupFields));
    }

    [RelayCommand(CanExecute = nameof(CanToggleComparison))]
    private async Task ToggleComparisonAsync()
    {
        // A second press hides the comparison without any request.
        if (Comparison is not null)
        {
            Comparison = null;
            ComparisonStatusText = string.Empty;
            NotifyExtras();
            return;
        }

        if (Detail is null || _references is null || SelectedChallenge is not { } challenge
            || MineEntry is not { } mine || _importedLap is not { } other)
        {
            return;
        }

        var version = _detailVersion;
        IsComparing = true;
        ComparisonStatusText = Loc.T("challenges.detail.compare.loading");
        try
        {
            // The cache hits only for the same challenge and the same own entry version. A new
            // personal time has a new EntryVersionId and is fetched again.
            ImportedChallengeLap? mineLap = _mineLap is { } cached
                && cached.ChallengeId == challenge.Id && cached.VersionId == mine.EntryVersionId
                    ? cached.Lap
                    : null;
            if (mineLap is null)
            {
                // The own stored artifact, refetched by the same rules that govern
                // the current one — a retained lap is never trusted blindly.
                var reference = await _references
                    .LoadAsync(challenge.Id, mine.EntryVersionId)
                    .ConfigureAwait(true);
                if (version != _detailVersion)
                {
                    return;
                }

                // The caller's entry must also offer telemetry, or the comparison reports it is
                // unavailable.
                if (!reference.Ok || reference.Value is not { } mineDetail
                    || !ChallengeReferenceService.OffersTelemetry(mineDetail))
                {
                    ComparisonStatusText = Loc.T("challenges.detail.compare.unavailable");
                    return;
                }

                var imported = await _references
                    .ImportLapAsync(mineDetail)
                    .ConfigureAwait(true);
                if (version != _detailVersion)
                {
                    return;
                }

                if (!imported.Ok || imported.Value is null)
                {
                    ComparisonStatusText = Loc.T("challenges.detail.compare.unavailable");
                    return;
                }

                mineLap = imported.Value;
                // The cache is written only after a successful import.
                _mineLap = (challenge.Id, mine.EntryVersionId, mineLap);
            }

            // The card's lap goes in as other and the caller's lap as mine, which sets the sign of
            // the delta.
            var comparison = BuildComparison(other.Pack.Frames, mineLap.Pack.Frames);
            if (comparison is null)
            {
                ComparisonStatusText = Loc.T("challenges.detail.compare.noDistance");
                return;
            }

            Comparison = comparison;
            ComparisonStatusText = string.Empty;
        }
        finally
        {
            if (version == _detailVersion)
            {
                IsComparing = false;
            }
        }
    }

    /// <summary>
    /// Distance-axis time delta in seconds (+ = my tested lap is slower), with the
    /// fixed-width speed series.
    /// </summary>
    public static LapComparison? BuildComparison(
        IReadOnlyList<TelemetryFrameSlim> other, IReadOnlyList<TelemetryFrameSlim> mine)
    {
        // Fewer than two frames in either lap gives no comparison; ToggleComparisonAsync then
        // shows the noDistance text.
        if (other.Count < 2 || mine.Count < 2)
        {
            return null;
        }

        // Meters are used only if both laps have some positive DistanceMeters. Otherwise both laps
        // use DistanceNorm, so the two axes are always of the same kind.
        bool meters = other.Any(frame => frame.DistanceMeters > 0)
            && mine.Any(frame => frame.DistanceMeters > 0);

        // Maps an axis onto 0 to 1 of its own span and holds the running maximum. For example 100,
        // 150, 140, 300 becomes 0, 0.25, 0.25, 1. A span of 1e-6 or less yields an empty array.
        static double[] Normalized(float[] axis)
        {
            double first = axis[0];
            var span = axis[^1] - first;
            if (span <= 1e-6)
            {
                return Array.Empty<double>();
            }

            var result = new double[axis.Length];
            var running = 0.0;
            for (var i = 0; i < axis.Length; i++)
            {
                // Forced non-decreasing: a shorter later lap keeps its last value
                // instead of holding the table build hostage.
                running = Math.Max(running, Math.Clamp((axis[i] - first) / span, 0.0, 1.0));
                result[i] = running;
            }

            return result;
        }

        var otherX = Normalized(other.Select(frame => meters ? frame.DistanceMeters : frame.DistanceNorm).ToArray());
        var mineX = Normalized(mine.Select(frame => meters ? frame.DistanceMeters : frame.DistanceNorm).ToArray());
        if (otherX.Length == 0 || mineX.Length == 0)
        {
            return null;
        }

        // Measurement calculator sign: positive = `other` lap time ahead.
        var raw = TelemetryAnalysisEngine.CalculateDeltaTime(other, mine, false, false);
        // The delta must have one value per frame of the other lap, because it is paired with
        // otherX when sampled.
        if (raw.Length != other.Count)
        {
            return null;
        }

        var otherSpeed = other.Select(frame => (double)frame.SpeedKmh).ToArray();
        var mineSpeed = mine.Select(frame => (double)frame.SpeedKmh).ToArray();
        var deltaSeries = raw.Select(value => (double)value).ToArray();

        // Evenly spaced display grid.
        var xs = Enumerable.Range(0, PreviewPoints).Select(index => index / (double)(PreviewPoints - 1)).ToArray();
        // The grid has PreviewPoints evenly spaced fractions from 0 to 1, that is 0, 1/719, and so
        // on up to 1. The deltas are sampled along the other lap's distance fractions.
        var deltas = xs.Select(x => Sample(otherX, deltaSeries, x)).ToArray();
        // The axis limit is the largest absolute delta rounded up to a tenth of a second, with a
        // floor of 0.1. A peak of 0.73 s gives 0.8, and 0.02 s gives 0.1.
        var limit = Math.Max(0.1, Math.Ceiling(deltas.Max(Math.Abs) * 10) / 10);
        // Each speed series is sampled on its own lap's distance fractions, so both laps line up
        // by fraction of lap. The final delta is the last grid sample.
        return new LapComparison(
            xs.Select(x => Sample(otherX, otherSpeed, x)).ToArray(),
            xs.Select(x => Sample(mineX, mineSpeed, x)).ToArray(),
            deltas,
            limit,
            deltas[^1]);
    }

    internal static string FormatNumber(double value, string format) => value.ToString(format, CultureInfo.CurrentCulture);

    /// <summary>
    /// Linear interpolation over a non-decreasing xs. Values outside the range clamp to the end
    /// samples, and an exact match returns its sample. Otherwise ~exact is the index of the first
    /// larger x. With xs 0, 0.5, 1 and ys 10, 20, 40, x = 0.75 gives 20 + 20 × 0.25 / 0.5 = 30.
    /// Flat stretches return the lower sample.
    /// </summary>
    private static double Sample(double[] xs, double[] ys, double x)
    {
        if (x <= xs[0])
        {
            return ys[0];
        }

        if (x >= xs[^1])
        {
            return ys[^1];
        }

        var exact = Array.BinarySearch(xs, x);
        if (exact >= 0)
        {
            return ys[exact];
        }

        var upper = ~exact;
        var lower = upper - 1;
        var span = xs[upper] - xs[lower];
        return span <= 1e-12
            ? ys[lower]
            : ys[lower] + ((ys[upper] - ys[lower]) * (x - xs[lower]) / span);
    }

    /// <summary>
    /// The speed trace is always added. Pedals need both throttle and brake, and steering and gear
    /// are added only when their channels are listed.
    /// </summary>
    public static IReadOnlyList<PreviewTrace> BuildPreviewTraces(
        IReadOnlyList<TelemetryFrameSlim> frames,
        IReadOnlyCollection<string> availableChannelIds,
        Func<double, string> formatSpeed)
    {
        var traces = new List<PreviewTrace>();
        if (frames.Count < 2)
        {
            return traces;
        }

        // The stride keeps samples at or below PreviewPoints plus the forced last one. 2,000
        // frames give a stride of ceil(2.78) = 3, so indexes 0 to 1,998 (667 of them) plus 1,999,
        // which is 668 samples. Up to 720 frames keep every frame.
        var stride = Math.Max(1, (int)Math.Ceiling(frames.Count / (double)PreviewPoints));
        var indexes = new List<int>();
        for (var index = 0; index < frames.Count; index += stride)
        {
            indexes.Add(index);
        }

        if (indexes[^1] != frames.Count - 1)
        {
            indexes.Add(frames.Count - 1);
        }

        bool Has(string id) => availableChannelIds.Contains(id, StringComparer.OrdinalIgnoreCase);
        double[] Take(Func<TelemetryFrameSlim, double> pick) => indexes.Select(index => pick(frames[index])).ToArray();

        var speed = Take(frame => frame.SpeedKmh);
        traces.Add(new PreviewTrace("speed", Loc.T("challenges.detail.preview.speed"),
            speed, null, 0, null, null, "0 – " + formatSpeed(speed.Max()), string.Empty));
        if (Has("throttle") && Has("brake"))
        {
            traces.Add(new PreviewTrace("pedals", Loc.T("challenges.detail.preview.pedals"),
                Take(frame => frame.Throttle), Take(frame => frame.Brake), 0, 1, null,
                "0 – 100 %",
                Loc.T("challenges.detail.preview.throttle") + " · " + Loc.T("challenges.detail.preview.brake")));
        }

        if (Has("steering"))
        {
            var steeringAbsolute = Take(frame => frame.SteeringAngle);
            // The steering range is ± the largest finite absolute angle, at least 0.01, so a lap
            // with no steering still gets a nonzero axis.
            var detentAbsolute = Math.Max(0.01, steeringAbsolute.Where(double.IsFinite).Select(Math.Abs).DefaultIfEmpty(0).Max());
            traces.Add(new PreviewTrace("steering", Loc.T("challenges.detail.preview.steering"),
                steeringAbsolute, null, -detentAbsolute, detentAbsolute, 0, "± " + FormatNumber(detentAbsolute, "0.00"), string.Empty));
        }

        if (Has("gear"))
        {
            var gears = Take(frame => frame.Gear);
            // The gear axis always includes 0 and 1. Gears 1 to 6 give an axis from 0 to 6, and
            // the label is built the same way with the unclamped high value.
            var (low, high) = Range(gears);
            traces.Add(new PreviewTrace("gear", Loc.T("challenges.detail.preview.gear"),
                gears, null, Math.Min(0, low), Math.Max(1, high), null,
                FormatNumber(Math.Min(0, low), "0") + " – " + FormatNumber(high, "0"), string.Empty));
        }

        return traces;
    }

    /// <summary>
    /// Ignores NaN and infinities. If no finite value remains, it returns 0 to 1.
    /// </summary>
    internal static (double, double) Range(IEnumerable<double> values)
    {
        var finite = values.Where(double.IsFinite).ToArray();
        return finite.Length == 0 ? (0, 1) : (finite.Min(), finite.Max());
    }

    /// <summary>
    /// Up to <see cref="PreviewPoints"/> samples by deterministic index decimation
    /// with the last sample guaranteed; null for tracks of length &lt; 2.
    /// </summary>
    public static LapPreview? BuildPreview(
        IReadOnlyList<TelemetryFrameSlim> frames,
        IReadOnlyCollection<string>? availableChannelIds = null)
    {
        if (frames.Count < 2)
        {
            return null;
        }

        // When no channel list is given, pedals are assumed present.
        var hasPedals = availableChannelIds is null
            || (availableChannelIds.Contains("throttle", StringComparer.OrdinalIgnoreCase)
                && availableChannelIds.Contains("brake", StringComparer.OrdinalIgnoreCase));

        // Uses the same decimation as BuildPreviewTraces, so both have the same sample count for
        // the same frames.
        var stride = Math.Max(1, (int)Math.Ceiling(frames.Count / (double)PreviewPoints));
        var indexes = new List<int>();
        for (var index = 0; index < frames.Count; index += stride)
        {
            indexes.Add(index);
        }

        if (indexes[^1] != frames.Count - 1)
        {
            indexes.Add(frames.Count - 1);
        }

        double[] Take(Func<TelemetryFrameSlim, double> pick) =>
            indexes.Select(index => pick(frames[index])).ToArray();

        // Max, average and the two ratios use every frame, not only the decimated samples. With
        // 300 of 1,200 frames at throttle 0.98 or more, the full-throttle ratio is 0.25. Without
        // pedal channels both ratios are 0.
        return new LapPreview(
            Take(frame => frame.SpeedKmh),
            Take(frame => frame.Throttle),
            Take(frame => frame.Brake),
            frames.Max(frame => frame.SpeedKmh),
            frames.Average(frame => frame.SpeedKmh),
            hasPedals ? frames.Count(frame => frame.Throttle >= FullThrottleThreshold) / (double)frames.Count : 0,
            hasPedals ? frames.Count(frame => frame.Brake >= BrakingThreshold) / (double)frames.Count : 0,
            hasPedals);
    }

    [RelayCommand(CanExecute = nameof(CanOpenSavedSetup))]
    private void OpenSavedSetup()
    {
        if (_savedSetup is null)
        {
            return;
        }

        // Only the saved setup id goes to the host, which is expected to open the Setups library.
        OpenSetupInLibrary?.Invoke(_savedSetup.SetupId);
    }

    /// <summary>
    /// Host entry for launching attempt #1 from the participation view: switches to
    /// the first section able to hold the card and selects it (no tab navigation).
    /// Returns false when the card cannot be located (e.g. it is no longer listed).
    /// </summary>
    public async Task<bool> OpenChallengeByIdAsync(Guid challengeId)
    {
        // Sections are tried in the order Active, History, Upcoming. A section is reloaded when
        // the list is empty or another section is selected, and SelectSection also clears the
        // selection and the search text. Only the first loaded page of each section is searched,
        // so a card beyond it is not found and the method returns false.
        foreach (var section in new[] { ChallengeSection.Active, ChallengeSection.History, ChallengeSection.Upcoming })
        {
            if (Items.Count == 0 || SelectedSection != section)
            {
                await SelectSectionCommand.ExecuteAsync(section).ConfigureAwait(true);
            }

            var card = Items.FirstOrDefault(item => item.Id == challengeId);
            if (card is not null)
            {
                await SelectChallengeCommand.ExecuteAsync(card).ConfigureAwait(true);
                return true;
            }
        }

        return false;
    }
}
