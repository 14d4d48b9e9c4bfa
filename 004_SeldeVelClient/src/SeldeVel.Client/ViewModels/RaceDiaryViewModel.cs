/*
 * Holds the observable state for the race diary screen: session filters, the selected session's
 * laps and comparisons, and the setups attached to or offered for a stint. Static helpers classify
 * laps so that only complete flying laps feed best-lap, sector-count and mini-sector analysis.
 * Filter labels are localized text, and they are mapped back to API tokens before any query, so
 * the "any" label and the static lists are rebuilt from the current language. The constructor
 * wires optional delegates for local capture and Pista stores, and it subscribes the instance to
 * static language, unit and chart-hover events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Components;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Cleanup;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.ViewModels;

/// <summary>
/// Represents the view model RaceDiaryViewModel.
/// </summary>
public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, ILapCursorHost
{
    /// <summary>
    /// Gets a value indicating whether has game context.
    /// </summary>
    public bool HasGameContext => !string.IsNullOrWhiteSpace(GameContextCatalogId);

    /// <summary>
    /// Gets a value indicating whether can navigate back.
    /// </summary>
    public bool CanNavigateBack => IsDetailVisible;

    /// <summary>
    /// Clears game context.
    /// </summary>
    public void ClearGameContext()
    {
        // Because HasGameContext also treats whitespace as absent, setting null is enough to make
        // it false.
        GameContextCatalogId = null;
    }

    /// <summary>
    /// Attempts to navigate back.
    /// </summary>
    /// <returns>
    /// <see langword="true" /> if the condition is met; otherwise, <see langword="false" />.
    /// </returns>
    public bool TryNavigateBack()
    {
        // Back navigation is only consumed while the detail view is open; returning false tells
        // the caller nothing was handled.
        if (!IsDetailVisible)
        {
            return false;
        }

        CloseDetail();
        return true;
    }

    /// <summary>
    /// Null when no live source has been supplied, and the delegate itself may also return null, so
    /// callers check both.
    /// </summary>
    public Func<TelemetryFrame?>? TryGetLiveFrame { get; set; }

    private string LmuOptionalNumber(float? value, bool repairField)
    {
        var g = SelectedSession?.Lmu?.Garage;
        if (g is null)
        {
            return Loc.T("diary.lmuUnavailable");
        }

        // Repair fields also require RepairReadEnabled, while other fields need only a value;
        // "0.##" trims trailing zeros, so 12.5 shows "12.5", 3.0 shows "3" and 1.234 shows "1.23".
        return repairField
                   ? (!g.RepairReadEnabled || value is null ? Loc.T("diary.lmuUnavailable") : value!.Value.ToString("0.##"))
                   : (value is null ? Loc.T("diary.lmuUnavailable") : value.Value.ToString("0.##"));
    }

    private string LmuPitText()
    {
        var g = SelectedSession?.Lmu?.Garage;
        // The unavailable text appears only when both times are missing; when g is null both
        // null-conditional reads are null, so the second branch always has a non-null g, which is
        // why g! holds.
        return g?.PitStopSeconds is null && g?.RepairSeconds is null
                   ? Loc.T("diary.lmuUnavailable")
                   : Loc.T("diary.lmuPitValue", FormatNullable(g!.PitStopSeconds), FormatNullable(g.RepairSeconds));
    }

    private string LmuDamageText()
    {
        var g = SelectedSession?.Lmu?.Garage;
        // The text needs repair reading enabled and at least one of aero, front-left brake or
        // front-left suspension data; the other brake corners are formatted whether or not they
        // have values.
        if (g is null || !g.RepairReadEnabled || (g.AeroDamage is null && g.BrakeWearFL is null && g.SuspensionDamageFL is null))
        {
            return Loc.T("diary.lmuUnavailable");
        }

        return Loc.T(
            "diary.lmuDamageValue",
            FormatNullable(g.AeroDamage),
            FormatNullable(g.BrakeWearFL),
            FormatNullable(g.BrakeWearFR),
            FormatNullable(g.BrakeWearRL),
            FormatNullable(g.BrakeWearRR));
    }

    private string LmuForecastText()
    {
        var g = SelectedSession?.Lmu?.Garage;
        // The forecast shows whenever any phase has a value, with each missing phase rendered as a
        // dash.
        return g is null || (g.ForecastPractice is null && g.ForecastQualify is null && g.ForecastRace is null)
                   ? Loc.T("diary.lmuUnavailable")
                   : Loc.T("diary.lmuForecastValue", g.ForecastPractice ?? "—", g.ForecastQualify ?? "—", g.ForecastRace ?? "—");
    }

    /// <summary>
    /// A complete racing lap must be valid and have a positive time; the timed-lap checks below
    /// drop the validity condition.
    /// </summary>
    private static bool IsCompleteRacingLap(LapDisplayModel lap) => lap.Lap.IsValid && lap.Lap.LapTimeMs > 0;
    private static bool IsCompleteRacingLap(LapDto lap) => lap.IsValid && lap.LapTimeMs > 0;

    private static bool IsTimedLap(LapDisplayModel lap) => lap.Lap.LapTimeMs > 0;
    private static bool IsTimedLap(LapDto lap) => lap.LapTimeMs > 0;

    private static bool IsPistaSimulator(string? simulatorId) =>
        SimulatorIdMap.ToCatalogId(simulatorId) == "pista_motorsport";

    /// <summary>
    /// A lap counts as the out lap when either its sequence index or its lap number is 1.
    /// </summary>
    private static bool IsOutLap(LapDto lap) => lap.SequenceIndex == 1 || lap.LapNumber == 1;

    /// <summary>
    /// Gets the flying laps.
    /// </summary>
    /// <param name="laps">The laps.</param>
    /// <param name="isPista">The is pista.</param>
    /// <returns>The result.</returns>
    public static List<LapDto> GetFlyingLaps(IReadOnlyList<LapDto> laps, bool isPista = false)
    {
        // Out laps are excluded unless the session is Pista, where lap one is kept as a candidate.
        var candidates = laps.Where(l => IsCompleteRacingLap(l) && (isPista || !IsOutLap(l))).ToList();
        if (candidates.Count == 0)
        {
            return candidates;
        }

        var best = candidates.Min(l => l.LapTimeMs);
        // Laps slower than 135% of the best are dropped: with a best of 90,000 ms the limit is
        // 121,500 ms, so a 125,000 ms lap is removed.
        var limitMs = best * 1.35;
        return candidates.Where(l => l.LapTimeMs <= limitMs).ToList();
    }

    private static int InferSessionSectorCount(IReadOnlyList<LapDto> laps)
    {
        var complete = laps.Where(IsCompleteRacingLap).ToList();
        if (complete.Count == 0)
        {
            // With no complete laps the default of three sectors is used, which matches the
            // initial SessionSectorCount.
            return 3;
        }

        var preferred = complete.Count(l => l.SectorCount == 3);
        var two = complete.Count(l => l.SectorCount == 2);
        // Counts complete laps with a positive sector count other than 2 or 3, such as 1 or 6;
        // laps with zero sectors still count in the total but in no group.
        var other = complete.Count(l => l.SectorCount > 0 && l.SectorCount is not (2 or 3));

        // A simple majority wins, and three is tested first so a tie goes to three: with 4
        // complete laps and 2 of them at three sectors, 2 * 2 >= 4 returns 3.
        if (preferred * 2 >= complete.Count)
        {
            return 3;
        }
        if (two * 2 >= complete.Count)
        {
            return 2;
        }

        if (other > 0)
        {
            var avgOther = complete.Where(l => l.SectorCount > 0 && l.SectorCount is not (2 or 3))
                                   .Average(l => l.SectorCount);
            // Averages the laps with one to three sectors, falling back to avgOther itself when
            // there are none, in which case the 85% test below passes for any positive average.
            var fallback = complete.Where(l => l.SectorCount is 1 or 2 or 3)
                                   .Select(l => (double)l.SectorCount)
                                   .DefaultIfEmpty(avgOther)
                                   .Average();
            // Example: one lap with 3 sectors, one with 2 and three with 6 gives avgOther 6 and
            // fallback 2.5; since 6 >= 2.125 the session is treated as a single sector.
            if (fallback > 0 && avgOther >= fallback * 0.85)
            {
                return 1;
            }
        }

        return 3;
    }

    private static bool HasUsableMiniSectors(MiniSectorResult mini, int lapTimeMs)
    {
        if (!mini.HasData || lapTimeMs <= 0)
        {
            return false;
        }

        // Rejects the bins when more than a quarter have no time; integer division means 10 bins
        // allow 2 empty ones, and a third empty bin fails.
        if (mini.Bins.Count(b => b.TimeMs <= 0) > mini.Bins.Count / 4)
        {
            return false;
        }

        var sum = mini.Bins.Sum(b => b.TimeMs);
        // The bin total must lie within 85% to 120% of the lap time: a 100,000 ms lap accepts sums
        // from 85,000 to 120,000 ms.
        return sum >= lapTimeMs * 0.85 && sum <= lapTimeMs * 1.20;
    }

    /// <summary>Gets the quick setup hint.</summary>
    public string QuickSetupHint
    {
        get
        {
            // The hint is picked by catalog id, and any other simulator, or no selected session,
            // falls back to the ini hint.
            var catalog = SimulatorIdMap.ToCatalogId(SelectedSession?.SimulatorId);
            if (catalog == "pista_motorsport") return Loc.T("diary.pista.hint");
            if (catalog == "ams2") return Loc.T("diary.ams2LiveHint");
            if (catalog == "lmu") return Loc.T("diary.lmuHint");
            return Loc.T("diary.iniHint");
        }
    }

    /// <summary>Gets a value indicating whether can capture live setup.</summary>
    public bool CanCaptureLiveSetup
    {
        get
        {
            var catalog = SimulatorIdMap.ToCatalogId(SelectedSession?.SimulatorId);
            if (catalog == "ams2") return true;
            // AMS2 always allows a live capture; LMU allows it only when a session setup is loaded
            // and the garage adapter classifies it as a capture.
            return catalog == "lmu" && _sessionSetup is not null && LmuGarageAdapter.IsCapture(_sessionSetup);
        }
    }

    /// <summary>
    /// Gets a value indicating whether has session setup.
    /// </summary>
    public bool HasSessionSetup => AttachedSetups.Count > 0;

    /// <summary>
    /// Gets a value indicating whether has session setup fields.
    /// </summary>
    public bool HasSessionSetupFields => SessionSetupFieldGroups.Count > 0;

    /// <summary>
    /// Gets a value indicating whether has session setup fallback.
    /// </summary>
    public bool HasSessionSetupFallback => !HasSessionSetupFields && !string.IsNullOrWhiteSpace(SessionSetupFallbackName);

    /// <summary>
    /// Gets a value indicating whether has setup candidates.
    /// </summary>
    public bool HasSetupCandidates => VisibleSetupCandidates.Count > 0;

    /// <summary>
    /// Gets a value indicating whether can load setup candidate.
    /// </summary>
    public bool CanLoadSetupCandidate => SelectedSetupCandidate is not null && !SelectedSetupCandidate.AlreadyOnStint;

    /// <summary>
    /// Gets the load setup candidate label.
    /// </summary>
    public string LoadSetupCandidateLabel => SelectedSetupCandidate is null
        ? Loc.T("diary.addToStint")
        : SelectedSetupCandidate.AlreadyOnStint
            ? Loc.T("diary.alreadyOnStint")
            : Loc.T("diary.addNamed", SelectedSetupCandidate.Title);

    /// <summary>
    /// Gets the toggle setup match picker label.
    /// </summary>
    public string ToggleSetupMatchPickerLabel => ShowSetupMatchPicker
        ? Loc.T(IsPistaSession ? "diary.pista.hideFiles" : "diary.hideMatches")
        : Loc.T("diary.addAnotherSetup");

    /// <summary>
    /// Gets the setup candidate summary.
    /// </summary>
    public string SetupCandidateSummary
    {
        get
        {
            if (IsPistaSession)
            {
                // Pista sessions report only the pool size, with no split into suggested
                // candidates.
                return Loc.T("diary.pista.summary", _setupCandidatePool.Count);
            }

            var suggested = _setupCandidatePool.Count(c => c.IsSuggested);
            var total = _setupCandidatePool.Count;
            // Counts come from the full pool rather than the filtered list, and the summary is
            // empty when the pool is empty.
            return total == 0 ? string.Empty : Loc.T("diary.candidateSummary", suggested, total);
        }
    }

    /// <summary>
    /// Gets the setup candidate empty hint.
    /// </summary>
    public string SetupCandidateEmptyHint
    {
        get
        {
            // Checks run in order: a filter that hides every pooled candidate wins, then a missing
            // folder but only when nothing was found, and only then a per-simulator hint.
            if (_setupCandidatePool.Count > 0 && VisibleSetupCandidates.Count == 0)
            {
                return Loc.T("diary.noFilterResults");
            }
            if (!_setupFolderExists && _setupCandidatePool.Count == 0)
            {
                return Loc.T("diary.noSetupFolder");
            }

            var catalog = SimulatorIdMap.ToCatalogId(SelectedSession?.SimulatorId);
            if (catalog == "pista_motorsport") return Loc.T("diary.pista.empty");
            if (catalog == "ams2") return Loc.T("diary.ams2EmptyHint");
            if (catalog == "lmu") return Loc.T("diary.lmuEmptyHint");
            return Loc.T("diary.iniEmptyHint");
        }
    }
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private bool _isFiltersExpanded = true;

    [ObservableProperty]
    private int _sessionSectorCount = 3;

    private readonly List<LapDisplayModel> _allLaps = new();

    /// <summary>Gets complete laps.</summary>
    public ObservableCollection<LapDisplayModel> CompleteLaps { get; } = new();

    private readonly LocalTelemetryService _localTelemetryService = new();

    [ObservableProperty]
    private List<TelemetryFrameSlim> _loadedLapFrames = new();

    [ObservableProperty]
    private List<LapTraceSeries> _chartOverlays = new();

    /// <summary>
    /// A change here also raises TheoreticalBestDisplay, so bindings on the display property
    /// refresh; "N/D" is the starting placeholder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TheoreticalBestDisplay))]
    private string _theoreticalBestText = "N/D";

    /// <summary>
    /// A change here also raises PotentialGainDisplay in the same way.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PotentialGainDisplay))]
    private string _potentialGainText = "N/D";

    [ObservableProperty]
    private string _fieldTimingHint = string.Empty;

    [ObservableProperty]
    private string _rivalCompareHint = string.Empty;

    /// <summary>Gets comparison entries.</summary>
    public ObservableCollection<ComparisonLapEntry> ComparisonEntries { get; } = new();

    /// <summary>Gets the cursor deck.</summary>
    public LapCursorDeck CursorDeck { get; } = new();

    /// <summary>Gets available laps to add.</summary>
    public ObservableCollection<LapDisplayModel> AvailableLapsToAdd { get; } = new();

    /// <summary>Gets field timing rows.</summary>
    public ObservableCollection<FieldTimingRow> FieldTimingRows { get; } = new();

    /// <summary>Gets available rivals to add.</summary>
    public ObservableCollection<FieldTimingRow> AvailableRivalsToAdd { get; } = new();

    /// <summary>Gets the debrief items.</summary>
    public ObservableCollection<CornerDebriefItem> DebriefItems { get; } = new();

    /// <summary>Gets sector breakdown rows.</summary>
    public ObservableCollection<SectorBreakdownRow> SectorBreakdownRows { get; } = new();

    /// <summary>Gets LMU close lines.</summary>
    public ObservableCollection<string> LmuCloseLines { get; } = new();

    [ObservableProperty]
    private string _sessionAvgLapTimeString = "--:--.---";

    [ObservableProperty]
    private string _sessionAvgEnergyDelta = "—";

    [ObservableProperty]
    private string _sessionAvgEnergyRemaining = "—";

    [ObservableProperty]
    private string _sessionAvgEnergyDeploy = "—";

    /// <summary>Selected filter simulator.</summary>
    [ObservableProperty]
    private string _selectedFilterSimulator = Loc.T("diary.filterAny");

    /// <summary>Selected filter session type.</summary>
    [ObservableProperty]
    private string _selectedFilterSessionType = Loc.T("diary.filterAny");

    /// <summary>Selected filter car.</summary>
    [ObservableProperty]
    private string _selectedFilterCar = Loc.T("diary.filterAny");

    /// <summary>Selected filter track.</summary>
    [ObservableProperty]
    private string _selectedFilterTrack = Loc.T("diary.filterAny");

    /// <summary>Selected filter duration.</summary>
    [ObservableProperty]
    private string _selectedFilterDuration = Loc.T("diary.filterAny");

    /// <summary>Selected filter date.</summary>
    [ObservableProperty]
    private string _selectedFilterDate = Loc.T("diary.filterAny");

    /// <summary>Gets sessions.</summary>
    public ObservableCollection<SessionDisplayModel> Sessions { get; } = new();

    /// <summary>Gets laps.</summary>
    public ObservableCollection<LapDisplayModel> Laps { get; } = new();

    /// <summary>Gets filter simulators.</summary>
    public ObservableCollection<string> FilterSimulators { get; } = new() { Loc.T("diary.filterAny") };

    /// <summary>Gets filter session types.</summary>
    public ObservableCollection<string> FilterSessionTypes { get; } = new() { Loc.T("diary.filterAny") };

    /// <summary>Gets filter cars.</summary>
    public ObservableCollection<string> FilterCars { get; } = new() { Loc.T("diary.filterAny") };

    /// <summary>Gets filter tracks.</summary>
    public ObservableCollection<string> FilterTracks { get; } = new() { Loc.T("diary.filterAny") };

    /// <summary>Gets filter durations.</summary>
    public ObservableCollection<string> FilterDurations { get; } = new();

    /// <summary>Gets filter dates.</summary>
    public ObservableCollection<string> FilterDates { get; } = new();

    [ObservableProperty]
    private string _quickSetupName = string.Empty;

    [ObservableProperty]
    private string _quickSetupNote = string.Empty;

    [ObservableProperty]
    private string _quickSetupStatus = string.Empty;

    [ObservableProperty]
    private string _quickDetectedCar = string.Empty;

    [ObservableProperty]
    private string _quickDetectedTrack = string.Empty;

    /// <summary>Gets session setup field groups.</summary>
    public ObservableCollection<SetupFieldGroup> SessionSetupFieldGroups { get; } = new();

    /// <summary>Gets attached setups.</summary>
    public ObservableCollection<SessionAttachedSetup> AttachedSetups { get; } = new();

    /// <summary>Gets visible setup candidates.</summary>
    public ObservableCollection<SessionSetupCandidate> VisibleSetupCandidates { get; } = new();

    /// <summary>
    /// Holds every candidate found; VisibleSetupCandidates is the filtered subset, so summaries
    /// read this pool while HasSetupCandidates reads the visible list.
    /// </summary>
    private readonly List<SessionSetupCandidate> _setupCandidatePool = new();


    /// <summary>Gets session setup fallback name.</summary>
    public string SessionSetupFallbackName { get; private set; } = string.Empty;


    [ObservableProperty]
    private string _setupCandidateQuery = string.Empty;

    [ObservableProperty]
    private bool _showSuggestedSetupCandidatesOnly = true;

    /// <summary>
    /// Starts true so the missing-folder hint stays hidden until something sets it to false.
    /// </summary>
    private bool _setupFolderExists = true;

    [ObservableProperty] private string _lmuRivalTitle = string.Empty;

    /// <summary>Gets LMU rival laps.</summary>
    public ObservableCollection<LmuRivalLapRow> LmuRivalLaps { get; } = new();

    /// <summary>
    /// Keys on the scope and id together, so the same id under two scopes forms two entries, and
    /// each pair can be stored only once.
    /// </summary>
    private readonly HashSet<(CleanupScope Scope, Guid Id)> _changingFavorites = new();

    /// <summary>
    /// A change also raises CanUseDependentFilters, so controls bound to it re-evaluate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseDependentFilters))]
    private string _filterOptionsError = "";

    /// <summary>Gets pista phase options for the session-detail dropdown.</summary>
    public IReadOnlyList<PistaPhaseOption> PistaPhaseOptions { get; private set; } = BuildPistaPhaseOptions();

    [ObservableProperty]
    private string _pistaPhaseStatus = string.Empty;

    /// <summary>Selected diary section.</summary>
    [ObservableProperty]
    private string _diarySection = "sessions";

    private readonly SetupLibraryStore _savedLapStore = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="RaceDiaryViewModel" /> class.
    /// </summary>
    /// <param name="apiClient">The API client.</param>
    /// <param name="onPlanStrategy">The on plan strategy.</param>
    public RaceDiaryViewModel(ApiClient apiClient,
        Action<double, int, double, double>? onPlanStrategy = null,
        Func<PistaSessionSetupStore>? pistaAttachments = null,
        Func<PistaSessionPhaseStore>? pistaPhases = null,
        Func<Guid, Task<SessionCaptureDto>>? localCapture = null)
    {
        // Instance field initializers run before the constructor body, so the default loader can
        // use _localTelemetryService; it calls CaptureAsync without cancellation.
        _localCaptureLoader = localCapture
            ?? (id => _localTelemetryService.CaptureAsync(id, CancellationToken.None));
        _pistaPhasesFactory = pistaPhases;
        _apiClient = apiClient;
        _sessionFilterOptions = new SessionFilterOptionsService(apiClient);
        _pistaAttachmentsFactory = pistaAttachments;
        _onPlanStrategy = onPlanStrategy;
        // These handlers attach to static singletons, so the view model stays reachable from them
        // while subscribed, and it relabels on both language and unit changes.
        SeldeVel.Client.Localization.Loc.Instance.LanguageChanged += OnDisplayUnitsChanged;
        SeldeVel.Client.Localization.UnitDisplay.Instance.UnitsChanged += OnDisplayUnitsChanged;
        // Hovering a chart moves every subscribed comparison's position readout live.
        TelemetryChartSyncService.HoveredDistanceChanged += CursorDeck.ApplyDistance;
        // Spline-distance hovers reach the cursor deck the same way as plain distance hovers.
        TelemetryChartSyncService.HoveredSplineMetersChanged += CursorDeck.ApplySplineDistance;
        // Fills the duration and date lists, which are not seeded by their initializers.
        RebuildStaticFilterLists();
    }

    /// <summary>
    /// Re-read on each access, so it always reflects the current language.
    /// </summary>
    private static string AnyLabel => Loc.T("diary.filterAny");
    /// <summary>
    /// Null, empty or whitespace values also count as "any", so no filter is sent for them.
    /// </summary>
    private static bool IsAny(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Equals(AnyLabel, StringComparison.OrdinalIgnoreCase);

    private string? DurationApiValue()
    {
        if (IsAny(SelectedFilterDuration)) return null;
        // Localized labels become API tokens, for example the 10-to-30-minute label maps to
        // "medium"; an unrecognized value is passed through unchanged.
        if (SelectedFilterDuration == Loc.T("diary.durUnder10")) return "short";
        if (SelectedFilterDuration == Loc.T("diary.dur10to30")) return "medium";
        if (SelectedFilterDuration == Loc.T("diary.dur30to60")) return "long";
        if (SelectedFilterDuration == Loc.T("diary.durOver60")) return "endurance";
        return SelectedFilterDuration;
    }

    private string? DateApiValue()
    {
        if (IsAny(SelectedFilterDate)) return null;
        if (SelectedFilterDate == Loc.T("diary.filterSpecificDate"))
        {
            // The specific-date option sends a yyyy-MM-dd string only when a custom date is set;
            // otherwise no date filter is applied.
            return SelectedFilterCustomDate is { } d ? d.ToString("yyyy-MM-dd") : null;
        }
        if (SelectedFilterDate == Loc.T("diary.filterToday")) return "today";
        if (SelectedFilterDate == Loc.T("diary.filterYesterday")) return "yesterday";
        if (SelectedFilterDate == Loc.T("diary.filterLast7")) return "week";
        if (SelectedFilterDate == Loc.T("diary.filterLast30")) return "month";
        // Unlike the duration mapping, an unrecognized date label sends no filter at all.
        return null;
    }

    private void RebuildStaticFilterLists()
    {
        // Clearing before adding keeps a fixed order with "any" first and stops entries from
        // doubling on repeated calls.
        FilterDurations.Clear();
        FilterDurations.Add(AnyLabel);
        FilterDurations.Add(Loc.T("diary.durUnder10"));
        FilterDurations.Add(Loc.T("diary.dur10to30"));
        FilterDurations.Add(Loc.T("diary.dur30to60"));
        FilterDurations.Add(Loc.T("diary.durOver60"));

        FilterDates.Clear();
        FilterDates.Add(AnyLabel);
        FilterDates.Add(Loc.T("diary.filterToday"));
        FilterDates.Add(Loc.T("diary.filterYesterday"));
        FilterDates.Add(Loc.T("diary.filterLast7"));
        FilterDates.Add(Loc.T("diary.filterLast30"));
        FilterDates.Add(Loc.T("diary.filterSpecificDate"));
    }

    private static void RelabelAny(ObservableCollection<string> items)
    {
        // An empty list gets the "any" label appended; otherwise index 0 is assumed to hold it and
        // is overwritten in place, keeping the other entries and their order.
        if (items.Count == 0)
        {
            items.Add(AnyLabel);
            return;
        }
        items[0] = AnyLabel;
    }
}
