/*
 * Holds the state of the race diary screen: the session list, its loading and bulk-selection
 * state, the open session's detail, and which detail tab is showing. Session reloads and session
 * mutations are tracked apart, and RefreshIsLoading merges them into the one IsLoading flag. When
 * a cleanup controller is attached, its Updated event runs OnCleanupUpdated, which copies
 * favourite and pending-cleanup flags onto the loaded rows. In favourites-only mode that handler
 * also drops rows and reloads the page, or puts the reload off while the detail panel is open. The
 * detail-tab flags are all read from and written to SelectedDetailTabIndex.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ScottPlot;
using Velopack;
using Velopack.Sources;
using System.Windows;
using System.Text.Json;
using SeldeVel.Client.Components;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Services.Cleanup;
using IoPath = System.IO.Path;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels;

public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, Components.ILapCursorHost
{
    private readonly ApiClient _apiClient;
    private readonly Func<Guid, Task<SessionCaptureDto>> _localCaptureLoader;

    private bool _isUpdatingFilters = false;
    /// <summary>
    /// Set by OnCleanupUpdated when a favourites reload is due but the detail panel is open, so the
    /// reload can be done later instead of being lost.
    /// </summary>
    private bool _sessionsChangedWhileDetailOpen;
    private bool _filterOptionsLoaded;
    private bool _filterOptionsStaleAfterDelete;
    private CancellationTokenSource _sessionsLoadCts;
    private int _detailRequestVersion;

    /// <summary>
    /// The generated setter re-raises the favourites empty and error states and re-checks every
    /// listed command, so paging, deleting and bulk selection stay disabled while anything is
    /// loading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFavoritesEmpty))]
    [NotifyPropertyChangedFor(nameof(ShowFavoritesLoadError))]
    [NotifyCanExecuteChangedFor(nameof(LoadSessionsCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrevPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSessionCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedSessionsCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectAllOnPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearBulkSelectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleBulkSelectModeCommand))]
    private bool _isLoading;
    /// <summary>
    /// RefreshIsLoading reads the reload flag and the mutation counter together; a counter lets
    /// several session mutations overlap without the first one to finish clearing IsLoading.
    /// </summary>
    private int _sessionsReloadVersion;
    private bool _sessionsReloadActive;
    private int _sessionMutationsActive;
    private SessionCleanupController? _cleanup;
    /// <summary>
    /// The last cleanup scope and confirmed favourites version seen by OnCleanupUpdated, compared
    /// on each event to tell whether anything really changed.
    /// </summary>
    private long _observedFavoritesVersion;
    private CleanupScope? _observedCleanupScope;
    private bool _favoritesRefreshRequested;
    /// <summary>
    /// These two flags keep the favourites empty and error messages hidden until a favourites page
    /// has actually finished loading or failed.
    /// </summary>
    private bool _favoritesPageLoaded;
    private bool _favoritesPageFailed;

    [ObservableProperty] private bool _isDetailLoading;
    [ObservableProperty] private bool _isDetailTabLoading;
    private int _tabReveal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BulkSelectToggleLabel))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedSessionsCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectAllOnPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearBulkSelectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleBulkSelectModeCommand))]
    private bool _isBulkSelectMode;
    [ObservableProperty] private bool _canGoBack;
    [ObservableProperty] private bool _canGoNext;

    [ObservableProperty] private SessionDetailDto? _selectedSession;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanNavigateBack))]
    private bool _isDetailVisible; // Flag to show the detail panel
    [ObservableProperty] private bool _isCustomDateVisible;

    [ObservableProperty] private LapDisplayModel? _selectedLap;
    [ObservableProperty] private LapDisplayModel? _primaryChartLap;
    [ObservableProperty] private LapDisplayModel? _lapToAdd;
    [ObservableProperty] private int _totalLapsCount;
    [ObservableProperty] private int _selectedDetailTabIndex;

    /// <summary>
    /// CanAddComparison checks against this limit, so with three entries already present no further
    /// lap or rival can be added.
    /// </summary>
    public const int MaxComparisonLaps = 3;
    [ObservableProperty] private FieldTimingRow? _rivalToAdd;

    private long? _primaryChannelMask;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SessionAvgFuelPerLapShown))]
    private double? _sessionAvgFuelPerLap;
    [ObservableProperty] private double? _sessionAvgLapTimeSeconds;
    [ObservableProperty] private int? _sessionAvgLapTimeMinutes;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SessionEstTankCapacityShown))]
    private double? _sessionEstTankCapacity;

    [ObservableProperty] private double _sessionAvgWearFL;
    [ObservableProperty] private double _sessionAvgWearFR;
    [ObservableProperty] private double _sessionAvgWearRL;
    [ObservableProperty] private double _sessionAvgWearRR;
    [ObservableProperty] private string? _gameContextCatalogId;
    [ObservableProperty] private bool _showFavoritesOnly;

    [ObservableProperty]
    private DateTime? _selectedFilterCustomDate;
    private const int PageSize = 12;
    private readonly Action<double, int, double, double>? _onPlanStrategy;
    private SetupLibraryViewModel? _setupLibrary;
    private Action<Guid>? _openSetupInLibrary;

    [ObservableProperty] private bool _hasPickedQuickSetup;
    private NativeSetupFileInfo? _quickPicked;

    [ObservableProperty] private bool _showSetupMatchPicker;
    [ObservableProperty] private SessionSetupCandidate? _selectedSetupCandidate;
    [ObservableProperty] private SessionAttachedSetup? _selectedAttachedSetup;
    private SeldeVel.Shared.DTOs.SetupSnapshot? _sessionSetup;
    private bool _showLmuRivalVirtualEnergy;
    [ObservableProperty] private bool _lmuRivalScreenOpen;
    private SessionParticipantDto? _lmuOpenRival;

    private readonly SessionFilterOptionsService _sessionFilterOptions;
    private string? _dependentOptionsSimulator;
    private int _filterOptionsVersion;
    private string? _filterOptionsOwnerToken;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseDependentFilters))]
    private bool _isFilterOptionsLoading;

    private readonly Func<Services.Setups.PistaSessionSetupStore> _pistaAttachmentsFactory;
    private readonly Func<Services.Setups.PistaSessionPhaseStore> _pistaPhasesFactory;
    private SeldeVel.Shared.LocalApp.PistaManualPhase? _selectedPistaPhase;
    private Guid? _detailAccount;
    private Guid? _armedUser;
    private Guid _armedSession;
    private bool _pistaPhaseArmed;
    [ObservableProperty] private SeldeVel.Shared.LocalApp.PistaManualPhase _pistaPhaseEdit;
    [ObservableProperty] private bool _pistaPhaseReadFailed;

    private DiarySocialLapsViewModel? _socialLaps;
    private SourceRemovalCoordinator? _lapRemovalCoordinator;

    /// <summary>
    /// For example, no reload running and two mutations still active gives 2 &gt; 0, so IsLoading
    /// stays true until both have finished.
    /// </summary>
    private void RefreshIsLoading()
    {
        IsLoading = _sessionsReloadActive || _sessionMutationsActive > 0;
    }

    internal Func<CleanupScope, IReadOnlyList<Guid>, CancellationToken, Task>? RecordDiaryOwnership { get; set; }

    internal Func<Guid, Task<SessionDeletionOutcome>>? DeleteWithCoordinator { get; set; }

    /// <summary>
    /// The setter unhooks Updated from the old controller before swapping, so a replaced controller
    /// no longer changes this view model; assigning the same instance again leaves one
    /// subscription, not two.
    /// </summary>
    public SessionCleanupController? Cleanup
    {
        get => _cleanup;
        internal set
        {
            if (_cleanup != null)
                _cleanup.Updated -= OnCleanupUpdated;
            _cleanup = value;
            if (_cleanup != null)
                _cleanup.Updated += OnCleanupUpdated;
        }
    }

    public bool ShowFavoritesEmpty => ShowFavoritesOnly && _favoritesPageLoaded && !IsLoading && Sessions.Count == 0;
    public bool ShowFavoritesLoadError => ShowFavoritesOnly && _favoritesPageFailed && !IsLoading;

    /// <summary>
    /// Runs on each controller update and marks each loaded row as favourite or pending against the
    /// current scope.
    /// </summary>
    private void OnCleanupUpdated()
    {
        var cleanup = Cleanup;
        if (cleanup == null)
            return;

        var scope = cleanup.Current;
        bool scopeChanged = _observedCleanupScope != scope;
        // A change counts when the scope differs or when the confirmed favourites version has
        // moved, even if the scope is the same.
        bool changed = scopeChanged || _observedFavoritesVersion != cleanup.ConfirmedFavoritesVersion;
        _observedCleanupScope = scope;
        _observedFavoritesVersion = cleanup.ConfirmedFavoritesVersion;

        // When the scope changes in favourites mode, paging goes back to page one and the loaded
        // and failed flags are cleared, so the empty and error messages do not show results from
        // the previous scope.
        if (scopeChanged && ShowFavoritesOnly)
        {
            _favoritesPageLoaded = _favoritesPageFailed = false;
            CurrentPage = 1;
            CanGoNext = CanGoBack = false;
            OnPropertyChanged(nameof(ShowFavoritesEmpty));
            OnPropertyChanged(nameof(ShowFavoritesLoadError));
        }

        bool removed = false;
        // The loop runs backwards so that RemoveAt does not shift the rows still to be visited.
        for (int i = Sessions.Count - 1; i >= 0; i--)
        {
            var session = Sessions[i];
            // A row with no OwnerScope is never in scope, so its favourite and pending flags are
            // always cleared.
            bool inScope = session.OwnerScope.HasValue && session.OwnerScope == scope;
            bool pendingFavorite = inScope && cleanup.HasPendingFavorite(session.Id);
            // In favourites mode an in-scope row with no pending favourite change keeps its
            // current IsFavorite; every other row has it recomputed from the controller.
            if (!ShowFavoritesOnly || pendingFavorite || !inScope)
                session.IsFavorite = inScope && cleanup.IsFavorite(session.Id);
            session.IsCleanupPending = inScope && (cleanup.PendingDeletion(session.Id) || pendingFavorite);
            // In favourites mode a row is dropped if it is out of scope or if a pending change has
            // just unfavourited it; for example, an in-scope row with a pending favourite whose
            // IsFavorite is now false is removed.
            if (ShowFavoritesOnly && (!inScope || (pendingFavorite && !session.IsFavorite)))
            {
                Sessions.RemoveAt(i);
                removed = true;
            }
        }

        // The bulk-selection counts are computed from Sessions, so they must be re-raised after
        // rows are removed.
        if (removed)
            NotifyBulkSelectionChanged();

        // A reload is only wanted in favourites mode, after a real change and with a known scope.
        if (!ShowFavoritesOnly || !changed || !scope.HasValue)
            return;

        if (IsDetailVisible)
        {
            _sessionsChangedWhileDetailOpen = true;
            return;
        }

        // The request flag stays set, so RefreshFavoritePageIfReady can be called again later if a
        // reload is running or another section is showing now.
        _favoritesRefreshRequested = true;
        RefreshFavoritePageIfReady();
    }

    private void RefreshFavoritePageIfReady()
    {
        // Loads only when no reload is already running, the sessions section is showing and the
        // detail panel is hidden.
        if (ShowFavoritesOnly && _favoritesRefreshRequested && !_sessionsReloadActive
            && IsSessionsSection && !IsDetailVisible)
        {
            // The returned task is discarded; this method does not wait for the load to finish.
            _ = LoadSessionsCoreAsync(false, true, null, true);
        }
    }

    internal Func<int, bool>? BulkDeleteConfirmation { get; set; }

    internal Action<BulkDeleteFeedback>? BulkDeleteFeedbackSink { get; set; }

    /// <summary>
    /// An installed sink takes every report; only when none is set does an error or success dialog
    /// open.
    /// </summary>
    private void ReportBulkDelete(BulkDeleteFeedback feedback)
    {
        var sink = BulkDeleteFeedbackSink;
        if (sink != null)
        {
            sink(feedback);
            return;
        }
        if (feedback.IsError)
        {
            ConfirmDialog.Error(feedback.Message, feedback.Title, null);
            return;
        }
        ConfirmDialog.Success(feedback.Message, feedback.Title, null);
    }

    public string BulkSelectToggleLabel => IsBulkSelectMode ? Loc.T("diary.bulkDone") : Loc.T("diary.bulkSelect");
    /// <summary>
    /// Counted again on every read over the rows of the current page only.
    /// </summary>
    public int SelectedBulkCount => Sessions.Count(s => s.IsCheckedForBulk);
    /// <summary>
    /// False for an empty page, because All would be true over no rows.
    /// </summary>
    public bool AreAllOnPageSelected => Sessions.Count > 0 && Sessions.All(s => s.IsCheckedForBulk);
    public string SelectedBulkCountLabel => Loc.T("diary.bulkSelected", SelectedBulkCount);

    /// <summary>
    /// Tab indexes used here: 0 laps, 1 field, 2 fuel, 3 energy, 4 tyres, 5 brakes, 6 telemetry, 7
    /// setup.
    /// </summary>
    public bool ShowSetup => !IsDetailTabLoading && SelectedDetailTabIndex == 7;
    /// <summary>
    /// Each sector column shows only while the session has at least that many sectors; for example,
    /// a sector count of 2 shows sectors 1 and 2 but hides sector 3.
    /// </summary>
    public bool ShowSector1 => SessionSectorCount >= 1;
    public bool ShowSector2 => SessionSectorCount >= 2;
    public bool ShowSector3 => SessionSectorCount >= 3;
    public bool IsDetailBusy => IsDetailLoading || IsDetailTabLoading;
    public string DetailLoadingText => IsDetailLoading ? Loc.T("diary.loadingSession") : Loc.T("diary.loadingTab");
    /// <summary>
    /// The lap table is shared by tabs 0 and 2 to 5, whose own columns are switched by the
    /// Show*Columns flags; it is hidden on the field, telemetry and setup tabs and while a tab is
    /// loading.
    /// </summary>
    public bool ShowLapTable => !IsDetailTabLoading
                                && SelectedDetailTabIndex is 0 or 2 or 3 or 4 or 5; // vueltas + fuel + energy + tyres + brakes
    public bool ShowVueltasSector1 => ShowVueltasColumns && ShowSector1;
    public bool ShowVueltasSector2 => ShowVueltasColumns && ShowSector2;
    public bool ShowVueltasSector3 => ShowVueltasColumns && ShowSector3;

    public bool ShowFieldTab => HasUsefulRivalTiming(SelectedSession);
    public bool ShowVueltasColumns => SelectedDetailTabIndex == 0;
    public bool ShowFieldPanel => !IsDetailTabLoading && SelectedDetailTabIndex == 1;
    public bool ShowFuelColumns => SelectedDetailTabIndex == 2;        // Fuel tab
    public bool ShowEnergyColumns => SelectedDetailTabIndex == 3;       // Energy sub-tab
    public bool ShowTyreColumns => SelectedDetailTabIndex == 4;
    public bool ShowBrakesColumns => SelectedDetailTabIndex == 5;
    public bool ShowFuelBanner => !IsDetailTabLoading && SelectedDetailTabIndex == 2;  // fuel totals banner
    public bool ShowEnergyBanner => !IsDetailTabLoading && SelectedDetailTabIndex == 3; // energy totals banner
    public bool ShowTyrePanel => !IsDetailTabLoading && SelectedDetailTabIndex == 4;
    public bool ShowTelemetry => !IsDetailTabLoading && SelectedDetailTabIndex == 6;

    public bool ShowLmuClose => IsLmuSession && LmuCloseLines.Count > 0;

    public string TheoreticalBestDisplay => Loc.T("diary.theoreticalBest", TheoreticalBestText);
    public string PotentialGainDisplay => Loc.T("diary.potentialGain", PotentialGainText);
    /// <summary>
    /// Needs both room under MaxComparisonLaps and at least one lap left to pick.
    /// </summary>
    public bool CanAddComparison => ComparisonEntries.Count < MaxComparisonLaps
                                    && AvailableLapsToAdd.Count > 0;
    /// <summary>
    /// Assigning false does nothing, so only the tab being chosen changes SelectedDetailTabIndex.
    /// </summary>
    public bool IsFieldTab { get => SelectedDetailTabIndex == 1; set { if (value) SelectedDetailTabIndex = 1; } }

    /// <summary>
    /// Stays visible while a rival is in the comparison, even after no rivals are left to add.
    /// </summary>
    public bool ShowRivalCompare => AvailableRivalsToAdd.Count > 0 || ComparisonEntries.Any(c => c.IsRival);
    public bool IsVueltasTab { get => SelectedDetailTabIndex == 0; set { if (value) SelectedDetailTabIndex = 0; } }
    public bool IsFuelTab { get => SelectedDetailTabIndex == 2; set { if (value) SelectedDetailTabIndex = 2; } }
    public bool IsEnergyTab { get => SelectedDetailTabIndex == 3; set { if (value) SelectedDetailTabIndex = 3; } }
    public bool IsTyreTab { get => SelectedDetailTabIndex == 4; set { if (value) SelectedDetailTabIndex = 4; } }
    public bool IsBrakesTab { get => SelectedDetailTabIndex == 5; set { if (value) SelectedDetailTabIndex = 5; } }

    public bool IsTelemetryTab { get => SelectedDetailTabIndex == 6; set { if (value) SelectedDetailTabIndex = 6; } }

    public bool IsSetupTab { get => SelectedDetailTabIndex == 7; set { if (value) SelectedDetailTabIndex = 7; } }
}
