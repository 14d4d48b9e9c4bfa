/*
 * Drives the telemetry analysis screen: it pages through sessions from the API, loads the chosen
 * session's laps, and, for a primary lap plus up to three comparison laps, reads local traces,
 * detects corners, builds a corner debrief against a reference and estimates a theoretical best
 * from mini-sectors. Choosing a session, changing the primary lap, editing comparisons, importing
 * a reference pack or opening a saved reference all lead into RefreshAnalysisAsync, which rebuilds
 * frames, overlays, corners and status text. Before awaiting, each asynchronous path captures a
 * version counter, the selected session and often the API's JWT token, and drops its result if any
 * of them changed. Suppression flags keep property-change handlers from re-entering loading while
 * collections are rebuilt. The selected session's identity and capture are cached and checked
 * before an imported or saved reference may be drawn.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SeldeVel.Client.Components;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;
using SeldeVel.Shared.Telemetry.Storage;
using System.Text.Json;

namespace SeldeVel.Client.ViewModels;

public partial class AnalysisWorkspaceViewModel : ObservableObject, ILapCursorHost
{
    /// <summary>
    /// Holds one page of session summaries. ReadSessionPageAsync replaces it wholesale on every
    /// successful page read.
    /// </summary>
    public ObservableCollection<SessionSummaryDto> Sessions { get; } = new();
    /// <summary>
    /// Laps of the selected session in SequenceIndex order. The mini-sector pool in
    /// RefreshAnalysisAsync draws from the valid laps in this list.
    /// </summary>
    public ObservableCollection<LapDto> SessionLaps { get; } = new();
    public ObservableCollection<LapOverlayItem> OverlayLaps { get; } = new();   // all laps, used by primary picker
    /// <summary>
    /// Holds at most MaxComparisonLaps entries. An entry with SourceSessionId set comes from
    /// another of the user's sessions, added through AddOwnReferenceAsync.
    /// </summary>
    public ObservableCollection<ComparisonLapEntry> ComparisonEntries { get; } = new();
    public ObservableCollection<LapOverlayItem> AvailableLapsToAdd { get; } = new();  // laps not yet comparing

    public ObservableCollection<ChannelPickItem> Channels { get; } = new();
    public ObservableCollection<CornerInfo> Corners { get; } = new();
    public ObservableCollection<CornerDebriefItem> DebriefItems { get; } = new();
    public ObservableCollection<string> ChannelProfileNames { get; } = new();
    /// <summary>
    /// Receives hover distances from the chart sync service and is re-synced at the end of every
    /// analysis refresh, including the refresh that runs with no primary lap.
    /// </summary>
    public LapCursorDeck CursorDeck { get; } = new();

    /// <summary>
    /// While true, assigning SelectedSessionSummary does not start SelectSessionAsync. Both
    /// SelectSessionAsync and the session page reload set the summary themselves and must not
    /// recurse.
    /// </summary>
    private bool _suppressSessionReload;
    /// <summary>
    /// While true, OnPrimaryLapChanged skips its own refresh. SelectSessionAsync sets the default
    /// primary under this flag and then runs one refresh itself, so the analysis is not computed
    /// twice.
    /// </summary>
    private bool _suppressComparisonRefresh;
    /// <summary>
    /// Incremented by each SelectSessionAsync call. An older call compares its captured value after
    /// every await and stops once a newer selection has started.
    /// </summary>
    private int _sessionSelectionVersion;

    /// <summary>
    /// CanAddOwnReference depends on this flag, so adding an own reference is blocked while a
    /// session loads.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanAddOwnReference))]
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private SessionSummaryDto? _selectedSessionSummary;

    [NotifyPropertyChangedFor(nameof(IsSeasonPack2026))]
    [ObservableProperty] private SessionDetailDto? _selectedSession;

    [ObservableProperty] private LapDto? _primaryLap; // primary reference lap (cursor A)
    /// <summary>
    /// Starts as the localized not-available text. RefreshAnalysisAsync resets it to that text
    /// whenever no theoretical best can be computed.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TheoreticalBestLabel))] private string _theoreticalBestText = Loc.T("analysis.na");
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PotentialGainLabel))] private string _potentialGainText = Loc.T("analysis.na");
    [ObservableProperty] private LapOverlayItem? _lapToAdd;

    [ObservableProperty] private string _mathExpression = "abs(AccGLateral)";
    [ObservableProperty] private ChannelId _selectedChannel = ChannelId.SpeedKmh;
    [ObservableProperty] private string? _selectedChannelProfileName;
    /// <summary>
    /// Channel mask of the current primary trace, or null when there is no primary lap. It is
    /// passed to the cursor deck and to the math channel mapping.
    /// </summary>
    private long? _primaryChannelMask;
    [ObservableProperty] private List<TelemetryFrameSlim> _primaryFrames = new();
    [ObservableProperty] private List<TelemetryFrameSlim> _referenceFrames = new();
    [ObservableProperty] private List<LapTraceSeries> _chartOverlays = new();
    [ObservableProperty] private List<float[]> _trackOutline = new();
    /// <summary>
    /// These four channels show until the first analysis refresh or a loaded profile replaces the
    /// list with the selected channels.
    /// </summary>
    [ObservableProperty] private List<ChannelId> _visibleChannels = new() { ChannelId.SpeedKmh, ChannelId.Gear, ChannelId.Throttle, ChannelId.Brake };
    [NotifyPropertyChangedFor(nameof(HasLapSetup))]
    [ObservableProperty] private LapSetupCardViewModel? _lapSetup;
    /// <summary>
    /// Channel ids the imported reference pack lacks, as reported by ReferencePackIntake; cleared
    /// when the imported reference is removed.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _referenceAbsentChannels = Array.Empty<string>();

    [ObservableProperty] private OwnReferenceSessionItem? _selectedOwnReferenceSession;
    [NotifyPropertyChangedFor(nameof(CanAddOwnReference))]
    [ObservableProperty] private LapOverlayItem? _selectedOwnReferenceLap;
    /// <summary>
    /// Separate counters for the own-reference session list and lap list, so a slow load for one
    /// selection cannot fill the list for another.
    /// </summary>
    private int _ownReferenceSessionVersion;
    private int _ownReferenceLapVersion;

    /// <summary>
    /// Kept between page reads so previous and next paging reuse the same reader for the active
    /// filter. A reset read builds a new reader.
    /// </summary>
    private AnalysisSessionPageReader? _sessionPageReader;
    /// <summary>
    /// Cancelled when a newer page read starts, so only the latest request keeps running.
    /// </summary>
    private System.Threading.CancellationTokenSource? _sessionListCancellation;
    private int _sessionListVersion;
    /// <summary>
    /// Replaced only after a page read succeeds, so a failed read with a new filter leaves the
    /// previous filter and captions in place.
    /// </summary>
    private AnalysisSessionFilter _activeSessionFilter = new("", "", "", "");
    [NotifyPropertyChangedFor(nameof(CanPreviousSessionPage))]
    [NotifyPropertyChangedFor(nameof(CanNextSessionPage))]
    [ObservableProperty] private bool _isSessionListLoading;
    [NotifyPropertyChangedFor(nameof(CanNextSessionPage))]
    [ObservableProperty] private bool _hasNextSessionPage;
    [ObservableProperty] private string _sessionListError = "";
    [NotifyPropertyChangedFor(nameof(SessionPageLabel))]
    [NotifyPropertyChangedFor(nameof(CanPreviousSessionPage))]
    [ObservableProperty] private int _sessionPage = 1;

    /// <summary>
    /// Fills Channels from the telemetry channel catalog, lists saved channel profiles, wires chart
    /// hover events into the cursor deck and listens for language changes to refresh localized
    /// labels.
    /// </summary>
    public AnalysisWorkspaceViewModel(ApiClient apiClient)
    {
        _apiClient = apiClient;
        foreach (var def in TelemetryChannelDef.Catalog)
            Channels.Add(new ChannelPickItem(def));
        LoadChannelProfiles();
        TelemetryChartSyncService.HoveredDistanceChanged += CursorDeck.ApplyDistance;
        TelemetryChartSyncService.HoveredSplineMetersChanged += CursorDeck.ApplySplineDistance;
        Loc.Instance.LanguageChanged += OnLanguageChanged;
    }

    public bool HasLapSetup => LapSetup != null;
    /// <summary>
    /// Wraps the presentation in a card view model with the optional save and apply callbacks; a
    /// null presentation removes the card and clears HasLapSetup.
    /// </summary>
    public void SetLapSetup(LapSetupPresentation? presentation,
        Func<LapSetupOptionView, Task>? save = null,
        Func<LapSetupOptionView, Task>? apply = null)
    {
        LapSetup = presentation == null ? null
            : new LapSetupCardViewModel(presentation, save, apply);
    }

    /// <summary>
    /// Cap on comparison laps. It is checked in AddComparison, CanAddComparison and
    /// CanAddOwnReference.
    /// </summary>
    public const int MaxComparisonLaps = 3;
    /// <summary>
    /// Needs free room below the cap and at least one lap left to add. Methods that change either
    /// collection raise its notification explicitly because it is computed.
    /// </summary>
    public bool CanAddComparison => ComparisonEntries.Count < MaxComparisonLaps && AvailableLapsToAdd.Count > 0;

    /// <summary>
    /// True only when the session maps to the pista_motorsport catalog simulator. Corner detection,
    /// mini-sectors, the math channel and the cursor deck then require observed samples rather than
    /// filled-in values.
    /// </summary>
    private bool RequiresSampleObservations => SocialLapSourceBuilder.CatalogSimulator(SelectedSession?.SimulatorId) == "pista_motorsport";
    public bool IsSeasonPack2026 => SelectedSession?.Environment?.IsSeasonPack2026 == true;
    /// <summary>
    /// Tells the cursor deck to show tyre pressure in kPa; it holds only for sessions whose catalog
    /// id is lmu.
    /// </summary>
    private bool IsLmuSession => SelectedSession != null &&
        SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId) == "lmu";
    public string SeasonPack2026Label => Loc.T("hub.seasonPack2026");

    // Reactively refreshed by the code to match current locale.
    public string TheoreticalBestLabel => Loc.T("diary.theoreticalBest", TheoreticalBestText);
    public string PotentialGainLabel => Loc.T("diary.potentialGain", PotentialGainText);

    /// <summary>
    /// Raises change notifications for every computed localized label and asks lap items to rebuild
    /// their labels. The saved-reference texts are rebuilt by a task that is started and not
    /// awaited.
    /// </summary>
    private void OnLanguageChanged(object? _, EventArgs __)
    {
        OnPropertyChanged(nameof(TheoreticalBestLabel));
        OnPropertyChanged(nameof(PotentialGainLabel));
        OnPropertyChanged(nameof(SessionPageLabel));
        OnPropertyChanged(nameof(SessionListCaption));
        OnPropertyChanged(nameof(SessionFiltersButtonText));
        foreach (var overlay in OverlayLaps) overlay.NotifyLabelChanged();
        foreach (var item in AvailableLapsToAdd) item.NotifyLabelChanged();
        RefreshSavedReferencesLanguageAsync();
    }

    private readonly LocalTelemetryService _localTelemetry = new();
    private readonly IbtImportService _ibtImport = new();

    [RelayCommand]
    public async Task LoadSessionsAsync() => await ApplySessionFiltersAsync(_activeSessionFilter);

    /// <summary>
    /// Loads a session: fetches detail, fills laps and the track outline, picks a default primary
    /// lap, refreshes the analysis, then lists own-reference sessions and saved-reference
    /// candidates. A null summary does nothing.
    /// </summary>
    [RelayCommand]
    public async Task SelectSessionAsync(SessionSummaryDto? summary)
    {
        if (summary is null) return;
        // Bumping the analysis version too makes any analysis still running for the previous
        // session discard its results.
        int version = ++_sessionSelectionVersion;
        _analysisRefreshVersion++;
        // Assigning the summary here would otherwise call back into this method through
        // OnSelectedSessionSummaryChanged.
        _suppressSessionReload = true;
        try
        {
            if (!ReferenceEquals(SelectedSessionSummary, summary))
                SelectedSessionSummary = summary;
        }
        finally
        {
            _suppressSessionReload = false;
        }
        IsLoading = true;
        try
        {
            var detail = await _apiClient.GetSessionDetailAsync(summary.Id);
            // A newer selection started while the detail was loading, so this result is dropped
            // and the newer call owns IsLoading.
            if (version != _sessionSelectionVersion) return;
            // Closing an opened saved reference may start a refresh on the old session; the
            // RefreshAnalysisAsync call below bumps the version and supersedes it.
            CloseSavedReference();
            SelectedSession = detail;
            SessionLaps.Clear();
            OverlayLaps.Clear();
            if (detail?.Laps != null)
            {
                // Keep the API's lap sequence stable so A/B/C colors do not
                // depend on the user changing the primary reference lap.
                foreach (var lap in detail.Laps.OrderBy(l => l.SequenceIndex))
                {
                    SessionLaps.Add(lap);
                    OverlayLaps.Add(new LapOverlayItem(lap));
                }
            }
            // The outline comes from local telemetry, not from the API detail.
            var outline = await _localTelemetry.GetTrackOutlineAsync(summary.Id);
            if (version != _sessionSelectionVersion) return;
            TrackOutline = outline;
            // Default primary = first complete green lap; clear comparison.
            _suppressComparisonRefresh = true;
            try
            {
                ComparisonEntries.Clear();
                // The default is the first valid lap with a positive time, otherwise the first
                // lap, or null with no laps. With laps [invalid 90000 ms, valid 0 ms, valid 92000
                // ms] the third lap becomes primary.
                PrimaryLap = SessionLaps.FirstOrDefault(l => l.IsValid && l.LapTimeMs > 0) ?? SessionLaps.FirstOrDefault();
            }
            finally
            {
                _suppressComparisonRefresh = false;
            }
            // Runs after the primary is set so the add list leaves that lap out.
            RebuildAvailableLapsToAdd();

            // For pista sessions, or when an imported pack carries a Source, the identity and
            // capture cache is loaded for this session first, so reference plans and the
            // mini-sector spline length use this session.
            if (SocialLapSourceBuilder.CatalogSimulator(SelectedSession?.SimulatorId) == "pista_motorsport"
                || _importedReference?.Pack.Source is not null)
                await RefreshLocalReferenceContextAsync();
            await RefreshAnalysisAsync();
            if (version != _sessionSelectionVersion) return;
            // Own references are listed only after the analysis, and only while this selection is
            // still current.
            await RefreshOwnReferenceSessionsAsync();
            if (version != _sessionSelectionVersion) return;
            // Besides listing candidates, this also refreshes the identity and capture cache for
            // the session.
            await RefreshSavedReferenceCandidatesAsync();
        }
        catch (Exception ex)
        {
            // Errors from a superseded selection are dropped so they cannot overwrite the newer
            // session's status.
            if (version == _sessionSelectionVersion) StatusMessage = ex.Message;
        }
        finally
        {
            if (version == _sessionSelectionVersion) IsLoading = false;
        }
    }

    /// <summary>
    /// A user pick in the list loads that session; null and suppressed assignments are ignored.
    /// </summary>
    partial void OnSelectedSessionSummaryChanged(SessionSummaryDto? value)
    {
        if (value != null && !_suppressSessionReload)
            _ = SelectSessionAsync(value);
    }

    /// <summary>
    /// When the new primary was among the comparisons it is removed from them, so a lap is never
    /// both primary and comparison at once.
    /// </summary>
    partial void OnPrimaryLapChanged(LapDto? value)
    {
        var duplicate = ComparisonEntries.FirstOrDefault(c => c.Lap == value);
        if (duplicate != null) ComparisonEntries.Remove(duplicate);
        RebuildAvailableLapsToAdd();
        if (!_suppressComparisonRefresh) _ = RefreshAnalysisAsync();
    }

    partial void OnSelectedChannelProfileNameChanged(string? value)
    {
        if (!string.IsNullOrEmpty(value)) LoadChannelProfile(value);
    }

    partial void OnSelectedOwnReferenceSessionChanged(OwnReferenceSessionItem? value)
    {
        _ = LoadOwnReferenceLapsAsync(value);
    }

    /// <summary>
    /// Changing the same-car filter re-matches saved references but keeps the opened one.
    /// </summary>
    partial void OnReferenceSameCarOnlyChanged(bool value)
    {
        _ = RefreshSavedReferenceCandidatesAsync(true);
    }

    [RelayCommand]
    private void AddComparison()
    {
        if (LapToAdd == null) return;
        if (ComparisonEntries.Count >= MaxComparisonLaps) return;
        // Cannot add the same lap as the primary reference.
        if (LapToAdd.Lap == PrimaryLap) return;
        if (ComparisonEntries.Any(c => c.Lap == LapToAdd.Lap)) return;
        // The color is picked by position. With two entries already present the new lap gets
        // palette index 2, wrapping around the palette length.
        var color = TelemetryInputsChart.OverlayColorPalette[ComparisonEntries.Count % TelemetryInputsChart.OverlayColorPalette.Length];
        ComparisonEntries.Add(new ComparisonLapEntry(LapToAdd.Lap, color));
        RebuildAvailableLapsToAdd();
        OnPropertyChanged(nameof(CanAddComparison));
        // Adding/removing a comparison changes the loaded channel set and
        // the chart overlay without re-deriving the primary. Re-run the
        // analysis so ChartOverlays picks up the new comparison.
        _ = RefreshAnalysisAsync();
    }

    [RelayCommand]
    private void RemoveComparison(ComparisonLapEntry? entry)
    {
        if (entry == null) return;
        ComparisonEntries.Remove(entry);
        for (var i = 0; i < ComparisonEntries.Count; i++)
            ComparisonEntries[i].SetColor(TelemetryInputsChart.OverlayColorPalette[i % TelemetryInputsChart.OverlayColorPalette.Length]);
        RebuildAvailableLapsToAdd();
        OnPropertyChanged(nameof(CanAddComparison));
        _ = RefreshAnalysisAsync();
    }

    [RelayCommand]
    private void ClearComparison()
    {
        if (ComparisonEntries.Count == 0) return;
        ComparisonEntries.Clear();
        RebuildAvailableLapsToAdd();
        OnPropertyChanged(nameof(CanAddComparison));
        _ = RefreshAnalysisAsync();
    }

    /// <summary>
    /// Laps that are in OverlayLaps but not already chosen as comparison
    /// nor the primary reference. The "Add" dropdown shows this list.
    /// </summary>
    private void RebuildAvailableLapsToAdd()
    {
        AvailableLapsToAdd.Clear();
        foreach (var item in OverlayLaps)
        {
            if (item.Lap == PrimaryLap) continue;
            if (ComparisonEntries.Any(c => c.Lap == item.Lap)) continue;
            AvailableLapsToAdd.Add(item);
        }
        if (LapToAdd != null && !AvailableLapsToAdd.Contains(LapToAdd))
            LapToAdd = AvailableLapsToAdd.FirstOrDefault();
        else if (LapToAdd == null)
            LapToAdd = AvailableLapsToAdd.FirstOrDefault();
        OnPropertyChanged(nameof(CanAddComparison));
        OnPropertyChanged(nameof(CanAddOwnReference));
    }

    // A newer request marks all older I/O results as stale, so a slow
    // decode cannot overwrite the result of a lap selected meanwhile.
    private int _analysisRefreshVersion;

    /// <summary>
    /// Compares against the counter that RefreshAnalysisAsync bumps on every call, so only the
    /// latest call applies its results.
    /// </summary>
    private bool IsAnalysisRefreshCurrent(int version) => version == _analysisRefreshVersion;

    [RelayCommand]
    public async Task RefreshAnalysisAsync()
    {
        int version = ++_analysisRefreshVersion;
        // With no session or primary, everything is reset, but overlays are still composed so an
        // imported or saved reference can be drawn without a primary lap.
        if (SelectedSession == null || PrimaryLap == null)
        {
            PrimaryFrames = new();
            ChartOverlays = ComposeOverlays(Array.Empty<LapTraceSeries>()).Overlays;
            _primaryChannelMask = null;
            ReferenceFrames = new();
            Corners.Clear();
            DebriefItems.Clear();
            TheoreticalBestText = Loc.T("analysis.na");
            PotentialGainText = Loc.T("analysis.na");
            CursorDeck.Sync(
                primaryTitle: null,
                primaryCompound: null,
                primaryColorHex: TelemetryInputsChart.PrimaryColorHex,
                primaryMask: null,
                primaryFrames: PrimaryFrames,
                comparisons: ComparisonEntries,
                primaryLapMs: 0,
                pressureKpa: IsLmuSession,
                requireObservations: RequiresSampleObservations);
            ExplainIncompatibleImportedReference();
            return;
        }

        // A SequenceIndex of zero or below is read as 1.
        var primaryTrace = await _localTelemetry.GetLapTraceAsync(
            SelectedSession.Id,
            PrimaryLap.SequenceIndex > 0 ? PrimaryLap.SequenceIndex : 1,
            PrimaryLap.LapNumber,
            PrimaryLap.LapTimeMs);
        if (!IsAnalysisRefreshCurrent(version)) return;
        PrimaryFrames = primaryTrace.Frames;
        _primaryChannelMask = primaryTrace.ChannelMask;
        var overlays = new List<LapTraceSeries>();
        // Iterates a snapshot because entries can be added or removed during the awaits below.
        foreach (var comp in ComparisonEntries.ToArray())
        {
            var compTrace = await _localTelemetry.GetLapTraceAsync(
                comp.SourceSessionId ?? SelectedSession.Id,
                comp.SourceSessionId.HasValue ? comp.Lap.SequenceIndex : comp.Lap.SequenceIndex > 0 ? comp.Lap.SequenceIndex : 1,
                comp.Lap.LapNumber,
                comp.Lap.LapTimeMs);
            if (!IsAnalysisRefreshCurrent(version)) return;
            comp.Frames = compTrace.Frames;
            comp.ChannelMask = compTrace.ChannelMask;
            // A comparison with no frames still gets its empty frames and mask set, but adds no
            // overlay.
            if (compTrace.Frames.Count > 0)
            {
                overlays.Add(new LapTraceSeries(
                    compTrace.Frames, comp.Label, comp.ColorHex,
                    hasDriverInputs: true, hasGear: true));
            }
        }
        // ComposeOverlays appends the imported and saved reference overlays; its Reference series,
        // when present, supplies ReferenceFrames for the debrief.
        var composed = ComposeOverlays(overlays);
        ChartOverlays = composed.Overlays;
        ReferenceFrames = composed.Reference?.Frames.ToList() ?? new();

        // --- Corner detection on the primary lap ---
        Corners.Clear();
        // Corners come only from the primary lap and are then used by the debrief.
        foreach (var c in TelemetryAnalysisEngine.DetectCorners(PrimaryFrames, requireObservations: RequiresSampleObservations))
            Corners.Add(c);

        // --- Corner debrief: compare primary lap vs reference ---
        DebriefItems.Clear();
        // The debrief needs reference frames; without a reference the list stays empty.
        if (ReferenceFrames.Count > 0)
        {
            foreach (var d in TelemetryAnalysisEngine.BuildCornerDebrief(PrimaryFrames, ReferenceFrames, Corners.ToList(),
                RequiresSampleObservations))
                DebriefItems.Add(d);
        }

        // --- Mini-sector analysis for theoretical best ---
        // Gather all complete laps for this session to build the pool.
        var miniSectorResults = new List<MiniSectorResult>();
        int fastestLapMs = 0;
        // The pool holds valid laps not under safety car with a positive time, read from a
        // snapshot. fastestLapMs ends as the lowest of these times; with 92100 ms and 91500 ms it
        // is 91500.
        foreach (var lap in SessionLaps.Where(l => l.IsValid && !l.IsUnderSafetyCar && l.LapTimeMs > 0).ToArray())
        {
            var trace = await _localTelemetry.GetLapFramesAsync(
                SelectedSession.Id,
                lap.SequenceIndex > 0 ? lap.SequenceIndex : 1,
                lap.LapNumber,
                lap.LapTimeMs);
            if (!IsAnalysisRefreshCurrent(version)) return;
            // The lap is split into 24 bins over 3 sectors. The spline length is passed only for
            // pista sessions whose capture cache belongs to this session; otherwise it is null.
            var ms = TelemetryAnalysisEngine.ComputeMiniSectors(
                trace,
                binCount: 24,
                sectorCount: 3,
                lapSplineLengthMeters: RequiresSampleObservations &&
                    SelectedSession.Id == _referenceCaptureSessionId
                    ? _referenceCapture?.LapSplineLengthMeters : null,
                officialLapTimeMs: lap.LapTimeMs,
                requireObservations: RequiresSampleObservations);
            // Laps with no usable mini-sector data are left out of the pool, but still count
            // toward the fastest lap time.
            if (ms.HasData) miniSectorResults.Add(ms);
            if (fastestLapMs == 0 || lap.LapTimeMs < fastestLapMs) fastestLapMs = lap.LapTimeMs;
        }

        // A theoretical best of 90123 ms shows as 1:30.123, and a potential gain of 1377 ms shows
        // as -1.377s; zero or negative values show the not-available text.
        var (theoreticalMs, _, potentialGainMs) = TelemetryAnalysisEngine.ComputeTheoreticalBest(miniSectorResults, fastestLapMs);
        TheoreticalBestText = theoreticalMs > 0 ? FormatMs(theoreticalMs) : Loc.T("analysis.na");
        PotentialGainText = potentialGainMs > 0 ? $"-{potentialGainMs / 1000f:0.000}s" : Loc.T("analysis.na");

        // When no channel is selected, the chart falls back to speed alone.
        VisibleChannels = Channels.Where(c => c.IsSelected).Select(c => c.Id).DefaultIfEmpty(ChannelId.SpeedKmh).ToList();
        StatusMessage = PrimaryFrames.Count > 0
            ? Loc.T("analysis.summary", PrimaryFrames.Count, ComparisonEntries.Count, DebriefItems.Count)
            : Loc.T("analysis.noLocal");
        var lapName = $"L{PrimaryLap.LapNumber}";
        CursorDeck.Sync(
            primaryTitle: lapName,
            primaryCompound: PrimaryLap.TyreCompound,
            primaryColorHex: TelemetryInputsChart.PrimaryColorHex,
            primaryMask: _primaryChannelMask,
            primaryFrames: PrimaryFrames,
            comparisons: ComparisonEntries,
            primaryLapMs: PrimaryLap.LapTimeMs,
            pressureKpa: IsLmuSession,
            requireObservations: RequiresSampleObservations);
        ExplainIncompatibleImportedReference();
        // For pista sessions, notes are appended when the primary lacks observed samples for the
        // core driver channels or when no theoretical best could be computed.
        if (RequiresSampleObservations && PrimaryFrames.Count > 0)
        {
            if (!TelemetryObservations.Complete(PrimaryFrames,
                    LapChannelMask.Steering | LapChannelMask.Throttle |
                    LapChannelMask.Brake | LapChannelMask.Gear | LapChannelMask.Rpm | LapChannelMask.Speed,
                    requireObservations: true))
                StatusMessage += " " + Loc.T("analysis.cornersIncomplete");
            if (theoreticalMs <= 0)
                StatusMessage += " " + Loc.T("analysis.theoreticalIncomplete");
        }
    }

    /// <summary>
    /// Moves the cursor deck's active tab; the sign of direction picks the way.
    /// </summary>
    public void StepCursorTab(int direction) => CursorDeck.Step(direction);

    /// <summary>
    /// Exports the loaded primary lap as a portable .mipref.json.
    /// </summary>
    [RelayCommand]
    public async Task ExportReferencePackAsync()
    {
        if (SelectedSession == null || PrimaryLap == null || PrimaryFrames.Count == 0)
        {
            ConfirmDialog.Error(Loc.T("analysis.nothingExport"), Loc.T("analysis.nothingExportTitle"));
            return;
        }
        // The suggested file name joins the track name and lap number, for example
        // Track_L7.mipref.json.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Loc.T("analysis.refFilter", Loc.T("brand.name")),
            FileName = $"{SelectedSession.TrackName}_L{PrimaryLap.LapNumber}.mipref.json"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var pack = new ReferenceLapPack
            {
                TrackName = SelectedSession.TrackName,
                CarModel = SelectedSession.CarModel,
                Label = Loc.T("analysis.lapN", PrimaryLap.LapNumber),
                LapTimeMs = PrimaryLap.LapTimeMs,
                Frames = PrimaryFrames,
            };
            if (SocialLapSourceBuilder.CatalogSimulator(SelectedSession.SimulatorId)
                == "pista_motorsport")
            {
                var capturedSession = SelectedSession.Id;
                var capturedLap = PrimaryLap;
                bool current = await RefreshLocalReferenceContextAsync();
                if (!current || SelectedSession?.Id != capturedSession || PrimaryLap != capturedLap ||
                    _referenceIdentity == null || _referenceCapture == null)
                    throw new InvalidDataException(Loc.T("analysis.savedRef.sourceNotComparable"));
                pack = PistaReferencePackContract.Create(
                    _referenceIdentity, _referenceCapture, PrimaryFrames,
                    capturedLap.LapTimeMs, pack.Label, pack.CarModel, pack.TrackName);
            }
            await ReferenceLapPack.SaveAsync(dialog.FileName, pack);
            ConfirmDialog.Success(Loc.T("analysis.refSaved", Path.GetFileName(dialog.FileName)),
                Loc.T("analysis.refExported"));
        }
        catch (Exception ex) { ConfirmDialog.Error(Loc.T("analysis.exportFailed"), ex); }
    }

    [RelayCommand]
    public async Task ImportReferencePackAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Loc.T("analysis.refFilterAll", Loc.T("brand.name"))
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var pack = await ReferenceLapPack.LoadAsync(dialog.FileName);
            await UseReferencePackAsync(pack);
        }
        catch (Exception ex) { ConfirmDialog.Error(Loc.T("analysis.importFailed"), ex); }
    }

    /// <summary>
    /// Validates a reference pack and stores it as the imported reference, returning true on
    /// success. Coverage is measured from the native frames when the pack has a Source, otherwise
    /// from the given absent and partial channel ids.
    /// </summary>
    public async Task<bool> UseReferencePackAsync(
        ReferenceLapPack pack, IReadOnlyList<string>? absentChannelIds = null,
        IReadOnlyList<string>? partialChannelIds = null)
    {
        // Accept returns null for a pack it rejects, and the call ends with an error dialog.
        var accepted = ReferencePackIntake.Accept(pack, absentChannelIds);
        if (accepted == null)
        {
            ConfirmDialog.Error(Loc.T("analysis.refInvalid"), Loc.T("analysis.refInvalidTitle"));
            return false;
        }
        var coverage = accepted.Pack.Source != null
            ? ReferenceChannelCoverage.EvaluateNativeFrames(accepted.Pack.Frames)
            : ReferenceChannelCoverage.FromAbsentAndPartial(accepted.AbsentChannelIds, partialChannelIds);
        // The context is refreshed first so the plan below checks the pack against the current
        // session.
        if (accepted.Pack.Source != null && SelectedSession != null)
            await RefreshLocalReferenceContextAsync();
        // The meters flag is true when any primary frame has a positive distance.
        var plan = ImportedReferencePlan(accepted.Pack, coverage,
            PrimaryFrames.Any(frame => frame.DistanceMeters > 0f));
        // Only packs with a Source, or any pack in a pista session, are rejected when not
        // drawable. Other non-drawable packs are kept and explained by
        // ExplainIncompatibleImportedReference.
        if (!plan.Drawable && (accepted.Pack.Source != null || SocialLapSourceBuilder.CatalogSimulator(SelectedSession?.SimulatorId)
            == "pista_motorsport"))
        {
            // A source pack with no comparable channel even on a meter axis gets an informational
            // prompt instead of an error.
            if (accepted.Pack.Source != null && ReferenceOverlayPlan.For(coverage, true).Reason == "NO_COMPARABLE_CHANNEL")
            {
                StatusMessage = Loc.T("analysis.referenceNeedsLap");
                ConfirmDialog.Info(StatusMessage);
                return false;
            }
            StatusMessage = Loc.T("analysis.savedRef.sourceNotComparable");
            ConfirmDialog.Error(StatusMessage, Loc.T("analysis.refInvalidTitle"));
            return false;
        }
        // Replaces any earlier imported reference; a saved reference can stay open alongside it.
        _importedReference = (accepted.Pack, coverage);
        ReferenceAbsentChannels = accepted.AbsentChannelIds;
        if (accepted.AbsentChannelIds.Count > 0)
            StatusMessage = Loc.T("challenges.detail.absentChannels", string.Join(", ", accepted.AbsentChannelIds));
        ConfirmDialog.Success(
            Loc.T("analysis.refLoaded", accepted.Pack.Label, accepted.Pack.Frames.Count),
            Loc.T("analysis.refImported"));
        await RefreshAnalysisAsync();
        return true;
    }

    /// <summary>
    /// Imports an iRacing .ibt telemetry file.
    /// </summary>
    [RelayCommand]
    public async Task ImportIbtAsync()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Loc.T("analysis.ibtFilter")
        };
        if (ofd.ShowDialog() != true) return;

        IsLoading = true;
        try
        {
            var (sessionId, _, msg) = await _ibtImport.ImportAsync(ofd.FileName, _apiClient);
            if (sessionId != Guid.Empty)
            {
                // Reload the session list so the imported session shows up.
                await LoadSessionsAsync();
                ConfirmDialog.Success(msg, Loc.T("analysis.ibtImported"));
            }
            else
            {
                ConfirmDialog.Error(string.IsNullOrWhiteSpace(msg) ? Loc.T("analysis.ibtFailed") : msg,
                    Loc.T("analysis.importError"));
            }
        }
        catch (Exception ex)
        {
            ConfirmDialog.Error(Loc.T("analysis.ibtFailed"), ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void SaveChannelProfile()
    {
        var dir = ChannelProfilesDir();
        Directory.CreateDirectory(dir);
        var name = $"profile_{System.DateTime.Now:HHmmss}.json";
        var ids = Channels.Where(c => c.IsSelected).Select(c => c.Id.ToString()).ToArray();
        File.WriteAllText(Path.Combine(dir, name), JsonSerializer.Serialize(ids));
        LoadChannelProfiles();
        StatusMessage = Loc.T("analysis.profileSaved", name);
    }

    [RelayCommand]
    public void LoadChannelProfile(string? name)
    {
        if (string.IsNullOrEmpty(name)) return;
        var path = Path.Combine(ChannelProfilesDir(), name);
        if (!File.Exists(path)) return;
        var ids = JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? Array.Empty<string>();
        var set = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        foreach (var c in Channels) c.IsSelected = set.Contains(c.Id.ToString());
        VisibleChannels = Channels.Where(c => c.IsSelected).Select(c => c.Id).ToList();
        StatusMessage = Loc.T("analysis.profileLoaded", name);
    }

    /// <summary>
    /// Lists the file names of all JSON files in the profile folder; a missing folder leaves the
    /// list empty.
    /// </summary>
    private void LoadChannelProfiles()
    {
        ChannelProfileNames.Clear();
        var dir = ChannelProfilesDir();
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir, "*.json"))
            ChannelProfileNames.Add(Path.GetFileName(file));
    }

    private static string ChannelProfilesDir() =>
        Path.Combine(LocalAppSettings.DirectoryPath, "channel_profiles");

    /// <summary>
    /// Minutes come from TotalMinutes, so 83456 ms gives 1:23.456 and 3723000 ms gives 62:03.000.
    /// </summary>
    static string FormatMs(int ms)
    {
        var ts = TimeSpan.FromMilliseconds(ms);
        return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
    }

    [RelayCommand]
    public void ApplyMathChannel()
    {
        if (PrimaryFrames.Count == 0) return;
        var series = TelemetryAnalysisEngine.EvaluateMathChannel(
            ChannelMapper.FromFrames(SelectedSession?.Id ?? Guid.Empty, PrimaryLap?.LapNumber ?? 0, 1,
                PrimaryLap?.LapTimeMs ?? 0, PrimaryLap?.IsValid == true, "primary", PrimaryFrames, _primaryChannelMask, RequiresSampleObservations),
            new MathChannelExpr { Name = "math", Expression = MathExpression });
        StatusMessage = series == null ? Loc.T("analysis.mathBad") : Loc.T("analysis.mathOk", series.SampleCount);
    }

    /// <summary>
    /// A lap from another session counts as a duplicate when its source session, SequenceIndex and
    /// lap number all match an existing comparison.
    /// </summary>
    public bool CanAddOwnReference =>
        SelectedOwnReferenceSession != null && SelectedOwnReferenceLap != null && !IsLoading &&
        ComparisonEntries.Count < MaxComparisonLaps &&
        !ComparisonEntries.Any(e => e.SourceSessionId == SelectedOwnReferenceSession.Session.Id &&
            e.Lap.SequenceIndex == SelectedOwnReferenceLap.Lap.SequenceIndex &&
            e.Lap.LapNumber == SelectedOwnReferenceLap.Lap.LapNumber);

    [RelayCommand]
    private async Task AddOwnReferenceAsync()
    {
        if (!CanAddOwnReference || SelectedOwnReferenceSession is not { } source
            || SelectedOwnReferenceLap is not { } selected) return;
        var primary = SelectedSession;
        var token = _apiClient.JwtToken;
        var trace = await _localTelemetry.GetLapTraceAsync(
            source.Session.Id, selected.Lap.SequenceIndex, selected.Lap.LapNumber, selected.Lap.LapTimeMs);
        if (primary != SelectedSession || source != SelectedOwnReferenceSession
            || selected != SelectedOwnReferenceLap || !string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)
            || !CanAddOwnReference) return;
        if (trace.Frames.Count == 0)
        {
            OwnReferenceStatus = Loc.T("analysis.ownRef.noLaps");
            return;
        }
        // Colors follow the same position rule as AddComparison, so own references share the
        // palette with session laps.
        var color = TelemetryInputsChart.OverlayColorPalette[ComparisonEntries.Count % TelemetryInputsChart.OverlayColorPalette.Length];
        ComparisonEntries.Add(new ComparisonLapEntry(selected.Lap, color,
            label: selected.Label + " · " + source.Label)
        {
            SourceSessionId = source.Session.Id,
            CarModel = source.Session.CarModel,
        });
        RebuildAvailableLapsToAdd();
        await RefreshAnalysisAsync();
    }

    private readonly ApiClient _apiClient;
    public bool SocialFeaturesEnabled => ReleaseFeatures.SocialPlatform;

    [ObservableProperty] private string _ownReferenceStatus = string.Empty;
    [ObservableProperty] private SavedReferenceItem? _selectedSavedReference;
    [ObservableProperty] private bool _referenceSameCarOnly = true;
    [ObservableProperty] private string _savedReferenceStatus = string.Empty;
    [ObservableProperty] private string _savedReferenceProvenance = string.Empty;
    [ObservableProperty] private string _savedReferenceCoverage = string.Empty;

    public bool HasSavedReference => OpenedSavedReference != null;
    public bool HasSavedReferenceCandidates => SavedReferenceCandidates.Count > 0;
    public ObservableCollection<OwnReferenceSessionItem> OwnReferenceSessions { get; } = new();
    public ObservableCollection<LapOverlayItem> OwnReferenceLaps { get; } = new();
    public ObservableCollection<SavedReferenceItem> SavedReferenceCandidates { get; } = new();
    private IReadOnlyList<SavedLapEntry> _savedLapEntries = Array.Empty<SavedLapEntry>();

    /// <summary>
    /// Lists the user's other sessions with the same simulator, car and track that match the
    /// primary and have local telemetry. Pages of 50 are read until a page is short or brings no
    /// new ids; 50 then 12 sessions ends after two pages.
    /// </summary>
    public async Task RefreshOwnReferenceSessionsAsync()
    {
        var primary = SelectedSession; var token = _apiClient.JwtToken; int version = ++_ownReferenceSessionVersion;
        // Clearing the selected session starts a lap load with null, which only clears the lap
        // list.
        OwnReferenceSessions.Clear(); SelectedOwnReferenceSession = null; OwnReferenceLaps.Clear(); SelectedOwnReferenceLap = null;
        if (primary == null) { OwnReferenceStatus = string.Empty; return; }
        OwnReferenceStatus = Loc.T("analysis.ownRef.loading");
        var seen = new HashSet<Guid>();
        for (int page = 1; ; page++)
        {
            var sessions = await _apiClient.GetSessionsAsync(page, 50, simulatorId: primary.SimulatorId,
                carModel: primary.CarModel, trackName: primary.TrackName);
            if (primary != SelectedSession || version != _ownReferenceSessionVersion || !string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) return;
            if (sessions == null)
            {
                OwnReferenceStatus = Loc.T("analysis.ownRef.unavailable");
                return;
            }
            int fresh = 0;
            foreach (var session in sessions)
            {
                // Ids already seen are skipped, and fresh counts new ones so a server that repeats
                // a page ends the loop.
                if (!seen.Add(session.Id)) continue; fresh++;
                if (!OwnSessionComparison.Matches(primary, session)) continue;
                bool local = await _localTelemetry.HasLocalTelemetryAsync(session.Id, 0, 0);
                if (primary != SelectedSession || version != _ownReferenceSessionVersion || !string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) return;
                if (local) OwnReferenceSessions.Add(new OwnReferenceSessionItem(session));
            }
            if (sessions.Count < 50 || fresh == 0) break;
        }
        OwnReferenceStatus = OwnReferenceSessions.Count > 0
            ? Loc.T("analysis.ownRef.choose", OwnReferenceSessions.Count) : Loc.T("analysis.ownRef.none");
    }

    /// <summary>
    /// Loads the laps of the chosen own-reference session. After every await it stops unless the
    /// selection, the primary session, its version and the token are all unchanged.
    /// </summary>
    public async Task LoadOwnReferenceLapsAsync(OwnReferenceSessionItem? item)
    {
        var version = ++_ownReferenceLapVersion;
        var token = _apiClient.JwtToken;
        OwnReferenceLaps.Clear(); SelectedOwnReferenceLap = null;
        if (item == null || SelectedSession is not { } primary) return;
        try
        {
            var detail = await _apiClient.GetSessionDetailAsync(item.Session.Id);
            if (item != SelectedOwnReferenceSession || primary != SelectedSession || version != _ownReferenceLapVersion || !string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) return;
            if (detail == null || detail.Id != item.Session.Id)
            { OwnReferenceStatus = Loc.T("analysis.ownRef.unavailable"); return; }
            var primaryIdentity = await _localTelemetry.IdentityAsync(primary.Id);
            var refIdentity = await _localTelemetry.IdentityAsync(detail.Id);
            if (item != SelectedOwnReferenceSession || primary != SelectedSession || version != _ownReferenceLapVersion || !string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) return;
            // The match is checked again with local identities, which are stricter than the
            // summary-level check used when listing sessions.
            if (!OwnSessionComparison.Matches(primary, detail, primaryIdentity, refIdentity))
            { OwnReferenceStatus = Loc.T("analysis.ownRef.noLaps"); return; }
            foreach (var lap in detail.Laps.OrderBy(l => l.SequenceIndex))
            {
                bool local = await _localTelemetry.HasLocalTelemetryAsync(detail.Id, lap.SequenceIndex, lap.LapNumber);
                if (item != SelectedOwnReferenceSession || primary != SelectedSession || version != _ownReferenceLapVersion || !string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) return;
                if (local) OwnReferenceLaps.Add(new LapOverlayItem(lap));
            }
            // The first lap with local telemetry is preselected, or none when there are none.
            SelectedOwnReferenceLap = OwnReferenceLaps.FirstOrDefault();
            OwnReferenceStatus = OwnReferenceLaps.Count > 0 ? Loc.T("analysis.ownRef.ready") : Loc.T("analysis.ownRef.noLaps");
        }
        catch { if (item == SelectedOwnReferenceSession && primary == SelectedSession && version == _ownReferenceLapVersion && string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) OwnReferenceStatus = Loc.T("analysis.ownRef.unavailable"); }
    }

    private SetupLibraryStore? _savedLapStore;
    /// <summary>
    /// The store is created on first use.
    /// </summary>
    private SetupLibraryStore SavedLapStore => _savedLapStore ??= new SetupLibraryStore();
    /// <summary>
    /// Null means there is no social session scope, and callers then offer no saved references.
    /// </summary>
    private Guid? SavedLapAccount
    {
        get
        {
            // The Analysis module never reads or persists secrets. A valid
            // cached authorization is sufficient to select the matching
            // private local-account partition; the token value is discarded.
            return _apiClient.TryGetSocialSessionScope(out var account, out _) ? account : null;
        }
    }
    /// <summary>
    /// The imported pack with its coverage; while set, ComposeOverlays draws it when its plan
    /// allows.
    /// </summary>
    private (SeldeVel.Shared.Telemetry.Analysis.ReferenceLapPack Pack, ReferenceChannelCoverage Coverage)? _importedReference;
    /// <summary>
    /// The identity and capture cache is valid only for the session id stored here; plans compare
    /// SelectedSession against it before using it.
    /// </summary>
    private Guid _referenceCaptureSessionId;
    private SessionCaptureDto? _referenceCapture;
    private SessionIdentity? _referenceIdentity;
    [NotifyPropertyChangedFor(nameof(HasSavedReference))][ObservableProperty] private OpenedSavedLap? _openedSavedReference;

    /// <summary>
    /// Matches saved laps of the current account to the session's identity. Unless keepOpened is
    /// set, an opened saved reference is closed first.
    /// </summary>
    public async Task RefreshSavedReferenceCandidatesAsync(bool keepOpened = false)
    {
        if (!keepOpened) CloseSavedReference();
        SavedReferenceCandidates.Clear(); SelectedSavedReference = null; OnPropertyChanged(nameof(HasSavedReferenceCandidates));
        if (!SocialFeaturesEnabled || SelectedSession == null || SavedLapAccount is not { } account)
        { SavedReferenceStatus = string.Empty; return; }
        var sessionId = SelectedSession.Id;
        var identity = await _localTelemetry.IdentityAsync(sessionId);
        var capture = await _localTelemetry.CaptureAsync(sessionId);
        // The session may have changed during the identity and capture reads, so the result is
        // dropped.
        if (SelectedSession?.Id != sessionId) return;
        var entries = await new SavedLapLibrarySource(SavedLapStore, () => account).ListAsync();
        // The account is checked again because the scope can change while the library is listed.
        if (SelectedSession?.Id != sessionId || SavedLapAccount != account) return;
        // The cache is written only after both checks pass, so it always pairs with the session id
        // stored beside it.
        _referenceCaptureSessionId = sessionId;
        _referenceCapture = capture;
        _referenceIdentity = identity;
        _savedLapEntries = entries;
        var (candidates, reason) = SavedReferenceMatcher.Match(
            SocialLapSourceBuilder.CatalogSimulator(SelectedSession.SimulatorId),
            identity, _savedLapEntries, ReferenceSameCarOnly);
        foreach (var item in candidates) SavedReferenceCandidates.Add(new SavedReferenceItem(item));
        SelectedSavedReference = SavedReferenceCandidates.FirstOrDefault();
        // Each matcher reason has its own message; any other reason shows the no-match text.
        SavedReferenceStatus = reason switch
        {
            SavedReferenceMatcher.Reason.Matched => Loc.T("analysis.savedRef.matched", candidates.Count),
            SavedReferenceMatcher.Reason.NoIdentity => Loc.T("analysis.savedRef.noIdentity"),
            SavedReferenceMatcher.Reason.UnsupportedSimulator => Loc.T("analysis.savedRef.unsupportedSimulator"),
            SavedReferenceMatcher.Reason.NoSavedLaps => Loc.T("analysis.savedRef.noSaved"),
            _ => Loc.T("analysis.savedRef.noMatch")
        };
        OnPropertyChanged(nameof(HasSavedReferenceCandidates));
    }

    [RelayCommand]
    public async Task OpenSavedReferenceAsync(SavedReferenceItem? item)
    {
        if (!SocialFeaturesEnabled || item == null || !item.CanOpen || SavedLapAccount is not { } account) return;
        var opened = await new SavedLapReferenceOpener(SavedLapStore).OpenAsync(account, item.Entry.Id);
        if (!opened.Ok || opened.Value == null)
        {
            CloseSavedReference();
            SavedReferenceStatus = opened.Code switch
            {
                "FILE_MISSING" => Loc.T("analysis.savedRef.fileMissing"),
                "UNSUPPORTED_SCHEMA" => Loc.T("analysis.savedRef.unsupportedSchema"),
                "NOT_FOUND" => Loc.T("analysis.savedRef.notFound"),
                _ => Loc.T("analysis.savedRef.invalid")
            };
            return;
        }
        var saved = opened.Value;
        var plan = SavedReferencePlan(saved, PrimaryFrames.Any(frame => frame.DistanceMeters > 0f));
        OpenedSavedReference = saved;
        SavedReferenceProvenance = ProvenanceText(saved);
        SavedReferenceCoverage = CoverageText(saved.Coverage, plan);
        SavedReferenceStatus = plan.Drawable ? Loc.T("analysis.savedRef.opened") : Loc.T("analysis.savedRef.notDrawable");
        await RefreshAnalysisAsync();
    }

    [RelayCommand]
    public void CloseSavedReference()
    {
        var wasOpen = OpenedSavedReference != null;
        OpenedSavedReference = null;
        SavedReferenceProvenance = SavedReferenceCoverage = string.Empty;
        if (wasOpen) _ = RefreshAnalysisAsync();
    }

    /// <summary>
    /// Returns the session overlays plus up to two reference overlays, imported first and then
    /// saved. Reference colors continue after the comparisons: with two comparisons the imported
    /// one takes palette index 2 and the saved one index 3, wrapping around the palette length.
    /// </summary>
    private (List<LapTraceSeries> Overlays, LapTraceSeries? Reference) ComposeOverlays(
        IReadOnlyList<LapTraceSeries> sessionOverlays)
    {
        var meters = _importedReference?.Pack.Frames
            ?? OpenedSavedReference?.Pack.Frames;
        // The meter flag comes from the primary frames when there are any, otherwise from the
        // reference frames; source packs and pista saved laps count as comparable.
        bool sourceComparable = _importedReference?.Pack.Source != null ||
            OpenedSavedReference?.Header.SourceSimulator == "pista_motorsport" ||
            (PrimaryFrames.Count > 0
                ? PrimaryFrames.Any(frame => frame.DistanceMeters > 0f)
                : meters?.Any(frame => frame.DistanceMeters > 0f) == true);
        var specs = new List<SavedOverlaySpec>();
        if (_importedReference is { } imported)
        {
            var importedSpec = SavedOverlaySpec.ForPack(imported.Pack,
                ImportedReferencePlan(imported.Pack, imported.Coverage, sourceComparable));
            if (importedSpec != null) specs.Add(importedSpec);
        }
        if (OpenedSavedReference is { } saved)
        {
            var savedSpec = SavedOverlaySpec.For(saved,
                SavedReferencePlan(saved, sourceComparable));
            if (savedSpec != null) specs.Add(savedSpec);
        }
        int index = 0;
        return AnalysisOverlayComposer.Compose(sessionOverlays, specs, spec => new LapTraceSeries(
            spec.Frames, spec.Label,
            TelemetryInputsChart.OverlayColorPalette[(ComparisonEntries.Count + index++)
                % TelemetryInputsChart.OverlayColorPalette.Length],
            spec.HasDriverInputs, spec.HasGear, spec.Channels));
    }

    [RelayCommand]
    public void ClearImportedReference()
    {
        if (_importedReference == null) return;
        _importedReference = null;
        ReferenceAbsentChannels = Array.Empty<string>();
        _ = RefreshAnalysisAsync();
    }

    /// <summary>
    /// Rebuilds the candidate list, keeping the opened reference, and re-renders its provenance,
    /// coverage and status in the new language.
    /// </summary>
    private async Task RefreshSavedReferencesLanguageAsync()
    {
        if (SelectedSession != null) await RefreshSavedReferenceCandidatesAsync(true);
        if (OpenedSavedReference is not { } saved) return;
        var plan = SavedReferencePlan(saved, PrimaryFrames.Any(frame => frame.DistanceMeters > 0f));
        SavedReferenceProvenance = ProvenanceText(saved);
        SavedReferenceCoverage = CoverageText(saved.Coverage, plan);
        SavedReferenceStatus = plan.Drawable
            ? Loc.T("analysis.savedRef.opened") : Loc.T("analysis.savedRef.notDrawable");
    }

    /// <summary>
    /// The layout id is shown only for named layouts; the save time is shown in local time.
    /// </summary>
    private static string ProvenanceText(OpenedSavedLap saved)
    {
        var meta = saved.Record.Meta;
        var layout = meta.LayoutKind == "named" ? meta.LayoutId
            : Loc.T("diary.social.layoutDefault");
        return Loc.T("analysis.savedRef.provenance",
            string.IsNullOrWhiteSpace(meta.AuthorDisplay) ? Loc.T("diary.social.unknownAuthor") : meta.AuthorDisplay,
            saved.Record.SavedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            saved.Record.Origin == SetupLibraryStore.SavedLapOrigin.Delivery ? Loc.T("diary.social.viaDelivery")
                : Loc.T("diary.social.viaFriends"),
            meta.SimulatorId, meta.CarId, meta.TrackId + " · " + layout,
            SocialLapPresentation.ProfileLabel(meta.CaptureProfile),
            meta.HasSetup ? Loc.T("diary.social.setupIncluded")
                : Loc.T("diary.social.setupMissing"));
    }

    /// <summary>
    /// Decides whether a saved lap can be drawn. Laps from other simulators in non-pista sessions
    /// use the plain coverage plan; pista laps must match the cached identity and capture of the
    /// current session.
    /// </summary>
    private ReferenceOverlayPlan SavedReferencePlan(OpenedSavedLap saved, bool meters)
    {
        var plan = ReferenceOverlayPlan.For(saved.Coverage, meters);
        bool socialSource = saved.Header.SourceSimulator == "pista_motorsport";
        bool currentPista = SocialLapSourceBuilder.CatalogSimulator(SelectedSession?.SimulatorId)
            == "pista_motorsport";
        // Neither side is pista, so only coverage and the meter axis decide.
        if (!socialSource && !currentPista) return plan;
        // With no session and no primary frames, a pista lap is judged on coverage alone.
        if (SelectedSession == null && PrimaryFrames.Count == 0 && socialSource) return plan;
        // Any mismatch in source, session, track, layout, car when the same-car filter is on, or
        // capture yields SOURCE_NOT_COMPARABLE with no drawable channels.
        if (!socialSource || !currentPista || SelectedSession?.Id != _referenceCaptureSessionId
                || _referenceIdentity is not { IsComplete: true }
                || saved.Header.TrackId != _referenceIdentity.TrackId
                || saved.Header.LayoutKind != _referenceIdentity.LayoutKind
                || saved.Header.LayoutId != _referenceIdentity.LayoutId
                || (ReferenceSameCarOnly && saved.Header.CarId != _referenceIdentity.CarId)
                || !PistaSocialLapContract.MatchesStoredCapture(saved.Header, _referenceCapture))
            return new ReferenceOverlayPlan(false, "SOURCE_NOT_COMPARABLE",
                new HashSet<string>(StringComparer.Ordinal));
        // With primary frames the channels are checked against the native capture; otherwise
        // coverage decides.
        return PrimaryFrames.Count > 0
            ? ReferenceOverlayPlan.ForNativeComparison(saved.Header, saved.Coverage,
                _referenceCapture, PrimaryFrames, saved.Pack.Frames)
            : plan;
    }

    /// <summary>
    /// Caches identity and capture for the selected session. It returns false and leaves the cache
    /// untouched when no session is open or the session changed during the reads.
    /// </summary>
    private async Task<bool> RefreshLocalReferenceContextAsync()
    {
        if (SelectedSession is not { } session) return false;
        var identity = await _localTelemetry.IdentityAsync(session.Id);
        var capture = await _localTelemetry.CaptureAsync(session.Id);
        if (SelectedSession?.Id != session.Id) return false;
        _referenceCaptureSessionId = session.Id;
        _referenceIdentity = identity;
        _referenceCapture = capture;
        return true;
    }

    /// <summary>
    /// Packs with a Source need a pista session whose cached context matches the pack. Packs
    /// without one are never drawable in pista sessions and otherwise depend on coverage and the
    /// meter axis.
    /// </summary>
    private ReferenceOverlayPlan ImportedReferencePlan(
        SeldeVel.Shared.Telemetry.Analysis.ReferenceLapPack pack, ReferenceChannelCoverage coverage, bool meters)
    {
        bool currentPista = SocialLapSourceBuilder.CatalogSimulator(SelectedSession?.SimulatorId)
            == "pista_motorsport";
        if (pack.Source != null)
        {
            // With no session open, a source pack is judged on coverage with a meter axis.
            if (SelectedSession == null) return ReferenceOverlayPlan.For(coverage, true);
            if (!currentPista || SelectedSession.Id != _referenceCaptureSessionId
                || !PistaReferencePackContract.MatchesLocalSource(pack, _referenceIdentity, _referenceCapture))
                return new ReferenceOverlayPlan(false, "SOURCE_NOT_COMPARABLE",
                    new HashSet<string>(StringComparer.Ordinal));
            return PrimaryFrames.Count > 0
                ? ReferenceOverlayPlan.ForNativeComparison(pack, coverage, _referenceIdentity, _referenceCapture, PrimaryFrames)
                : ReferenceOverlayPlan.For(coverage, true);
        }
        return currentPista
            ? new ReferenceOverlayPlan(false, "SOURCE_NOT_COMPARABLE",
                new HashSet<string>(StringComparer.Ordinal))
            : ReferenceOverlayPlan.For(coverage, meters);
    }

    /// <summary>
    /// Appends the not-comparable note when the imported reference cannot be drawn. The EndsWith
    /// check keeps repeated refreshes from adding it twice.
    /// </summary>
    private void ExplainIncompatibleImportedReference()
    {
        if (_importedReference is not { } imported) return;
        if (ImportedReferencePlan(imported.Pack, imported.Coverage,
            PrimaryFrames.Any(frame => frame.DistanceMeters > 0f)).Drawable) return;
        var message = Loc.T("analysis.savedRef.sourceNotComparable");
        if (!StatusMessage.EndsWith(message, StringComparison.Ordinal))
            StatusMessage = StatusMessage + " " + message;
    }

    /// <summary>
    /// Builds the four coverage lists, each shown as a dash when empty, and appends the plan's
    /// reason when it is not drawable.
    /// </summary>
    private static string CoverageText(
        ReferenceChannelCoverage coverage, ReferenceOverlayPlan plan)
    {
        static string List(IReadOnlyList<string> ids) =>
            ids.Count == 0 ? "—" : string.Join(", ", ids);
        var text = Loc.T("analysis.savedRef.coverage", List(coverage.Comparable),
            List(coverage.Partial), List(coverage.Absent), List(coverage.Incompatible));
        return plan.Drawable
            ? text
            : text + " " + Loc.T(plan.Reason == "AXIS_NOT_COMPARABLE"
                ? "analysis.savedRef.axisNotComparable"
                : plan.Reason == "SOURCE_NOT_COMPARABLE"
                    ? "analysis.savedRef.sourceNotComparable"
                    : "analysis.savedRef.noComparable");
    }

    /// <summary>
    /// Both paging commands are disabled while a page loads.
    /// </summary>
    public bool CanPreviousSessionPage => !IsSessionListLoading && SessionPage > 1;
    public bool CanNextSessionPage => !IsSessionListLoading && HasNextSessionPage;
    public string SessionPageLabel => Loc.T("analysis.browse.page", SessionPage);
    /// <summary>
    /// The caption and button text depend on how many filter criteria are active.
    /// </summary>
    public string SessionListCaption => Loc.T(_activeSessionFilter.Count == 0 ? "analysis.browse.recent" : "analysis.browse.filtered");
    public string SessionFiltersButtonText => _activeSessionFilter.Count == 0
        ? Loc.T("analysis.browse.filters")
        : Loc.T("analysis.browse.filtersCount", _activeSessionFilter.Count);

    [RelayCommand]
    private async Task OpenSessionFiltersAsync()
    {
        var token = _apiClient.JwtToken;
        var options = await _apiClient.GetSessionFiltersAsync();
        if (!string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) return;
        if (options == null) { SessionListError = Loc.T("analysis.browse.unavailable"); return; }
        var scopedOptions = new SessionFilterOptionsService(_apiClient);
        scopedOptions.Reset(options);
        var draft = new AnalysisSessionFiltersViewModel(_activeSessionFilter, options,
            (sim, ct) => scopedOptions.GetAsync(sim, ct));
        await draft.RefreshOptionsAsync();
        if (!string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) return;
        if (AnalysisSessionFiltersDialog.Show(draft) && string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal))
            await ApplySessionFiltersAsync(draft.ToFilter());
    }

    /// <summary>
    /// A new filter always starts at page 1 with a fresh reader.
    /// </summary>
    public Task ApplySessionFiltersAsync(AnalysisSessionFilter filter) =>
        ReadSessionPageAsync(filter, 1, reset: true);

    [RelayCommand]
    private Task PreviousSessionPageAsync() => CanPreviousSessionPage
        ? ReadSessionPageAsync(_activeSessionFilter, SessionPage - 1, reset: false) : Task.CompletedTask;

    [RelayCommand]
    private Task NextSessionPageAsync() => CanNextSessionPage
        ? ReadSessionPageAsync(_activeSessionFilter, SessionPage + 1, reset: false) : Task.CompletedTask;

    /// <summary>
    /// Reads one page of sessions and applies it only while it is the latest read under the same
    /// token. The filter, reader and page number are committed only after success, and the selected
    /// summary is kept by id when it is still on the page.
    /// </summary>
    private async Task ReadSessionPageAsync(AnalysisSessionFilter filter, int page, bool reset)
    {
        // Cancels the previous read so its outcome is dropped.
        _sessionListCancellation?.Cancel();
        using var lifetime = new System.Threading.CancellationTokenSource();
        _sessionListCancellation = lifetime;
        int version = ++_sessionListVersion;
        var token = _apiClient.JwtToken;
        bool Current() => version == _sessionListVersion && string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal);
        var reader = reset || _sessionPageReader == null
            ? new AnalysisSessionPageReader(filter, (batch, size, criteria, ct) =>
                _apiClient.GetSessionsAsync(batch, size, criteria.SimulatorId, null,
                    criteria.CarModel, criteria.TrackName, null, null, cancellationToken: ct))
            : _sessionPageReader;
        IsSessionListLoading = true;
        SessionListError = "";
        try
        {
            var outcome = await reader.ReadAsync(page, lifetime.Token);
            if (!Current()) return;
            var selectedId = SelectedSessionSummary?.Id;
            _suppressSessionReload = true;
            try
            {
                Sessions.Clear();
                foreach (var session in outcome.Sessions) Sessions.Add(session);
                // When the selected session is not on the new page the summary becomes null, and
                // because of the suppression flag nothing is reloaded.
                SelectedSessionSummary = Sessions.FirstOrDefault(session => session.Id == selectedId);
            }
            finally
            {
                _suppressSessionReload = false;
            }
            _activeSessionFilter = filter;
            _sessionPageReader = reader;
            SessionPage = page;
            HasNextSessionPage = outcome.HasNext;
            OnPropertyChanged(nameof(SessionListCaption));
            OnPropertyChanged(nameof(SessionFiltersButtonText));
            // The session count is shown only while no session is open, so an open session's
            // status is kept.
            if (SelectedSession == null)
                StatusMessage = Loc.T("analysis.sessionCount", Sessions.Count);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch { if (Current()) SessionListError = Loc.T("analysis.browse.unavailable"); }
        finally
        {
            // Only the latest read clears the loading flag, so an older read finishing late cannot
            // re-enable paging early.
            if (version == _sessionListVersion)
            {
                IsSessionListLoading = false;
                _sessionListCancellation = null;
            }
        }
    }
}
