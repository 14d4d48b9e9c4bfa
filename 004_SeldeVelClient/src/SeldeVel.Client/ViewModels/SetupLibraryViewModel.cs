/*
 * View model for the setup library hub, which holds the simulator catalog, the local setups with
 * their versions, native files, diff rows, trash and editable field groups, plus the state for
 * sharing and previewing setups through the social features. The constructor fills the simulator
 * lists, picks a default simulator, purges expired trash and loads the root and setup list. The
 * string HubSurface decides which surface is shown, and the Is*Surface flags are all derived from
 * it. When the language changes, localized labels are raised again and an open setup's fields are
 * rebuilt, keeping any values already typed on the Edit surface.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class SetupLibraryViewModel : ObservableObject, IHistoryNavigable
{
    private readonly ApiClient _api;
    private readonly SetupLibraryService _lib;
    /// <summary>
    /// Setup document in use for the selected setup; OnLanguageChanged rebuilds the field groups
    /// only when this and SelectedSetup are both non-null.
    /// </summary>
    private SetupDocument? _garageDocument;

    [ObservableProperty]
    private SimulatorCatalogEntry? _selectedSimulator;

    [ObservableProperty]
    private SetupSummaryDto? _selectedSetup;

    [ObservableProperty]
    private SetupVersionDto? _selectedVersion;

    [ObservableProperty]
    private SetupVersionDto? _compareLeft;

    [ObservableProperty]
    private SetupVersionDto? _compareRight;

    [ObservableProperty]
    private NativeSetupFileInfo? _selectedNativeFile;

    [ObservableProperty]
    private bool _hasPickedNativeFile;

    [ObservableProperty]
    private bool _importNameInvalid;

    [ObservableProperty]
    private SetupVersionDto? _selectedHistoryVersion;

    [ObservableProperty]
    private bool _limitsAvailable;

    [ObservableProperty]
    private bool _connectorAvailable;

    [ObservableProperty]
    private bool _isChoosingImportSource;

    [ObservableProperty]
    private SimulatorCatalogEntry? _importSimulator;

    [ObservableProperty]
    private string? _gameContextCatalogId;

    /// <summary>
    /// Evaluated through Loc.T on every read, so ImportNote's initial value uses the language
    /// active at construction, and OnLanguageChanged does not reset it.
    /// </summary>
    private static string DefaultImportNote => Loc.T("setups.importedFromSim");


    public ObservableCollection<SimulatorCatalogEntry> Simulators { get; } = new();
    public ObservableCollection<SimulatorCatalogEntry> ImportableSimulators { get; } = new();
    public ObservableCollection<SetupSummaryDto> Setups { get; } = new();
    public ObservableCollection<SetupVersionDto> Versions { get; } = new();
    public ObservableCollection<NativeSetupFileInfo> NativeFiles { get; } = new();
    public ObservableCollection<SetupDiffRow> DiffRows { get; } = new();
    public ObservableCollection<SetupSummaryDto> TrashItems { get; } = new();
    public ObservableCollection<SetupFieldGroup> FieldGroups { get; } = new();

    [ObservableProperty]
    private string _carId = string.Empty;

    [ObservableProperty]
    private string _trackId = string.Empty;

    [ObservableProperty]
    private string _detectedCarDisplay = string.Empty;

    [ObservableProperty]
    private string _detectedTrackDisplay = string.Empty;

    [ObservableProperty]
    private string _detectedNativePath = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _importName = string.Empty;

    [ObservableProperty]
    private string _importNote = DefaultImportNote;

    [ObservableProperty]
    private string _versionNote = string.Empty;

    [ObservableProperty]
    private string _contextWarning = string.Empty;

    [ObservableProperty]
    private string _rootPathDisplay = string.Empty;

    [ObservableProperty]
    private string _activeTab = "Resumen";

    /// <summary>
    /// Matched ordinally against "Library", "View", "Edit" and "Versions" by the Is*Surface
    /// properties; any other value leaves all four flags false.
    /// </summary>
    [ObservableProperty]
    private string _hubSurface = "Library";

    /// <summary>
    /// Plain field with no change notification, unlike the observable surface state around it;
    /// defaults to "View".
    /// </summary>
    private string _versionsReturnSurface = "View";

    [ObservableProperty]
    private string _compareHint = string.Empty;

    [ObservableProperty]
    private string _tagsText = string.Empty;

    [ObservableProperty]
    private string _renameDraft = string.Empty;

    // --- Social ------------------------------------------------------------

    public ObservableCollection<SocialSetupListItem> ReceivedSetups { get; } = new();
    public ObservableCollection<SocialSetupListItem> SharedSetups { get; } = new();

    /// <summary>Diferencias de la "Vista previa" de un setup social.</summary>
    public ObservableCollection<SetupDiffRow> SocialDiffRows { get; } = new();

    /// <summary>Campos ordenados del setup social seleccionado.</summary>
    public ObservableCollection<SetupFieldGroup> SocialViewerGroups { get; } = new();

    public ObservableCollection<SocialShareFriend> SocialShareFriends { get; } = new();

    [ObservableProperty]
    private bool _isSocialBusy;

    [ObservableProperty]
    private string _setupSection = "local";

    [ObservableProperty]
    private string _socialStatus = string.Empty;

    [ObservableProperty]
    private bool _isShareSetupOpen;

    [ObservableProperty]
    private SetupSummaryDto? _shareSetupDraft;

    [ObservableProperty]
    private bool _shareFriendsAudience = true;

    public ObservableCollection<SocialDeliveryChoice> SelectedSocialDeliveries { get; } = new();
    /// <summary>
    /// Friend display names keyed by friend id for the social views.
    /// </summary>
    private readonly Dictionary<Guid, string> _socialFriendNames = new();

    [ObservableProperty]
    private SocialSetupListItem? _selectedSocialSetup;

    [ObservableProperty]
    private PersonalDeliveryDto? _selectedSocialDelivery;

    // Selección explícita del destinatario para operar desde "Mis setups", donde
    // un mismo setup puede tener varias copias (varios destinatarios).
    [ObservableProperty]
    private SocialDeliveryChoice? _selectedSocialDeliveryChoice;

    [ObservableProperty]
    private bool _isSocialViewerOpen;

    // La vista previa reutiliza el diseño de comparar y alterna entre los dos.
    [ObservableProperty]
    private bool _isSocialCompare;

    [ObservableProperty]
    private string _socialViewerIntro = string.Empty;

    [ObservableProperty]
    private SocialSetupListItem? _socialViewerItem;

    [ObservableProperty]
    private CompareCandidate? _socialCompareSource;

    [ObservableProperty]
    private CompareCandidate? _selectedSocialCompare;

    [ObservableProperty]
    private bool _isSocialCompareLoading;

    [ObservableProperty]
    private string _socialCompareSummary = string.Empty;

    /// <summary>
    /// Full list of comparison candidates, kept apart from SocialCompareCards, which holds only the
    /// cards currently shown.
    /// </summary>
    private readonly List<CompareCandidate> _socialCompareAll = new();
    public ObservableCollection<SocialCompareCard> SocialCompareCards { get; } = new();

    [ObservableProperty]
    private string _socialCompareFilter = "all";

    [ObservableProperty]
    private string _socialCompareSearch = string.Empty;

    /// <summary>
    /// Page size for the social compare list and the starting value of SocialCompareShown, so the
    /// first page holds 6 cards.
    /// </summary>
    private const int SocialComparePageSize = 6;

    // Progresivo: 6 por página.
    [ObservableProperty]
    private int _socialCompareShown = SocialComparePageSize;

    [ObservableProperty]
    private string _socialCompareMoreText = string.Empty;

    private CancellationTokenSource? _socialCompareCts;

    public ObservableCollection<PendingSourceRemovalItem> PendingRemovals { get; } = new();

    [ObservableProperty]
    private string _sourceRemovalStatus = string.Empty;

    [ObservableProperty]
    private bool _isSourceRemovalBusy;

    /// <summary>
    /// These social services are not assigned by the constructor, so they stay null until something
    /// sets them.
    /// </summary>
    private SocialSetupReferenceService? _socialReferences;

    private SocialSetupShareService? _socialShares;

    // Coordina el retiro seguro del origen.
    private SourceRemovalCoordinator? _sourceRemovals;

    private ReceivedSetupAcknowledgementDrain? _receivedSetupAcks;

    [ObservableProperty]
    private bool _hasMoreSocialCompare;

    // Cuando un filtro/búsqueda no arroja resultados se informa en claro
    [ObservableProperty]
    private bool _hasNoSocialCompareMatches;

    /// <summary>
    /// When no library is passed, a fresh SetupLibraryService is created. Simulators must be filled
    /// before the loop that reads it, and ImportableSimulators keeps only entries whose connector
    /// reports Available. If the catalog has no "assetto_corsa" entry, SelectedSimulator stays
    /// null. Expired trash is purged before RefreshList runs.
    /// </summary>
    public SetupLibraryViewModel(ApiClient apiClient, SetupLibraryService? library = null)
    {
        _api = apiClient;
        _lib = library ?? new SetupLibraryService();
        foreach (var entry in SimulatorCatalog.All)
            Simulators.Add(entry);

        foreach (var simulator in Simulators)
        {
            if (_lib.Registry.Get(simulator.Id).Status == SetupConnectorStatus.Available)
                ImportableSimulators.Add(simulator);
        }

        SelectedSimulator = Simulators.FirstOrDefault(s => s.Id == "assetto_corsa");
        _lib.PurgeExpiredTrash();
        RefreshRoot();
        RefreshList();
        Loc.Instance.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // These labels are computed from Loc.T and have no backing field, so bindings only pick up
        // the new language when their change is raised here by hand.
        OnPropertyChanged(nameof(BackButtonLabel));
        OnPropertyChanged(nameof(LibraryEmptyHint));
        OnPropertyChanged(nameof(ImportNameTip));
        OnPropertyChanged(nameof(ApplyActionLabel));
        OnPropertyChanged(nameof(EditHint));
        OnPropertyChanged(nameof(ImportRootDisplay));

        if (_garageDocument is not null && SelectedSetup is not null)
        {
            // Only on the Edit surface are the current display values captured, keyed by
            // (SectionId, Key). Each pair must be unique, because ToDictionary throws on a
            // repeated key.
            var prior = IsEditSurface
                ? FieldGroups.SelectMany(g => g.Cards).SelectMany(c => c.Fields)
                    .ToDictionary(row => (row.SectionId, row.Key), row => row.DisplayValue)
                : null;
            // Rebuilds the groups so section and field labels use the new language; this replaces
            // the rows and the values shown in them.
            LoadDetailFields(IsEditSurface);
            if (prior is not null)
            {
                foreach (var row in FieldGroups.SelectMany(g => g.Cards).SelectMany(c => c.Fields))
                {
                    // Puts the captured values back over the freshly loaded ones and validates
                    // them again, so error state matches the text. For example, a pressure typed
                    // as "27.5" survives the switch. Rows with no captured entry keep their loaded
                    // value.
                    if (prior.TryGetValue((row.SectionId, row.Key), out var value))
                    {
                        row.DisplayValue = value;
                        row.TryValidate();
                    }
                }
            }
        }

        // Runs whether or not a setup is open, so the version comparison and social texts are
        // always relocalized.
        RefreshVersionCompare();
        RefreshSocialLanguage();
    }

    public SetupLibraryService Library => _lib;

    public bool HasSelectedSetup => SelectedSetup is not null;

    public bool HasSetups => Setups.Count > 0;

    public bool IsLibrarySurface => string.Equals(HubSurface, "Library", StringComparison.Ordinal);

    public bool IsViewSurface => string.Equals(HubSurface, "View", StringComparison.Ordinal);

    public bool IsEditSurface => string.Equals(HubSurface, "Edit", StringComparison.Ordinal);

    public bool IsVersionsSurface => string.Equals(HubSurface, "Versions", StringComparison.Ordinal);

    public bool IsSetupFieldsSurface => IsViewSurface || IsEditSurface;

    public bool IsDetailSurface => IsViewSurface || IsEditSurface || IsVersionsSurface;

    public bool HasVersionDiff => DiffRows.Count > 0;

    public bool HasContextWarning => !string.IsNullOrWhiteSpace(ContextWarning);

    public string BackButtonLabel => IsVersionsSurface ? Loc.T("setups.backToSetup") : Loc.T("setups.back");

    /// <summary>
    /// Requires a working connector and a simulator from the PcFiles family; a null
    /// SelectedSimulator gives false.
    /// </summary>
    public bool CanBrowseRoot => ConnectorAvailable && SelectedSimulator?.Family == SimulatorFamily.PcFiles;

    /// <summary>
    /// Only the "ams2" simulator needs car and track entered during import.
    /// </summary>
    public bool NeedsImportCarTrack => SelectedSimulator?.Id == "ams2";

    /// <summary>
    /// Optional callback set from outside; when it is null, or it returns null, no session car is
    /// known.
    /// </summary>
    public Func<string?>? CurrentSessionCar { get; set; }

    public bool HasGameContext => !string.IsNullOrWhiteSpace(GameContextCatalogId);

    /// <summary>
    /// Back navigation applies only to the View, Edit and Versions surfaces, since Library is the
    /// root.
    /// </summary>
    public bool CanNavigateBack => IsDetailSurface;

    /// <summary>
    /// False when no simulator is selected or when the selected one is an F1 title.
    /// </summary>
    public bool AllowsFileSetupActions => SelectedSimulator is not null && !SimulatorCatalog.IsF1Title(SelectedSimulator.Id);

    /// <summary>
    /// Any simulator other than "pista_motorsport" allows editing once file actions are allowed.
    /// For Pista, the selected setup must be a Pista setup and the selected version must carry a
    /// snapshot. That snapshot is turned into a document through the Pista garage adapter, and
    /// editing is allowed only if the document has limits. A missing adapter or missing snapshot
    /// gives false.
    /// </summary>
    public bool AllowsParameterEditing
    {
        get
        {
            if (!AllowsFileSetupActions)
                return false;
            if (SelectedSimulator?.Id != "pista_motorsport")
                return true;
            if (SelectedSetup?.SimulatorId == "pista_motorsport" && SelectedVersion?.Snapshot is { } snapshot)
                return _lib.Garage.Get("pista_motorsport")?.ToDocument(snapshot, SelectedSetup.CarId).HasLimits ?? false;
            return false;
        }
    }

    /// <summary>
    /// Depends on the selected setup's own simulator id, not on SelectedSimulator, so it is false
    /// when no setup is selected.
    /// </summary>
    public bool CanImportPistaVersion => SelectedSetup?.SimulatorId == "pista_motorsport";
}
