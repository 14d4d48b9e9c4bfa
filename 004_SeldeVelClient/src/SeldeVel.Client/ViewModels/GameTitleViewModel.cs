/*
 * Backs the per-title settings sheet. Load fills the observable state for one catalog id from the
 * simulator catalog, an optional sidebar item, the setup path store and the launch tool store. The
 * tool commands (add, remove, mark as play) write to TitleLaunchStore and then call ReloadTools,
 * so the Tools collection, the IsPlay flags and the selection are rebuilt from stored config
 * rather than patched in place. Play and LaunchSelected hand off to PlayTitleOrchestrator, and the
 * navigation commands call delegates supplied by the host. Every command keys on CatalogId, so
 * Load must run first.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using Microsoft.Win32;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Launcher;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

/// <summary>Hoja de configuración de juego (menú lateral).</summary>
public partial class GameTitleViewModel : ObservableObject
{
    private readonly TitleLaunchStore _titles;
    private readonly SetupPathSettingsStore _paths;
    private readonly PlayTitleOrchestrator _play;

    /// <summary>
    /// Kept so the language-change handler can reuse the sidebar's status text; when null, the
    /// status is derived from IsInstalled instead.
    /// </summary>
    private GameTitleItemViewModel? _sidebarItem;

    [ObservableProperty]
    private string _catalogId = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _posterPath = string.Empty;

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _setupRoot = string.Empty;

    [ObservableProperty]
    private bool _scrollToConfig;

    public ObservableCollection<LaunchTool> Tools { get; } = new();

    [ObservableProperty]
    private LaunchTool? _selectedTool;

    [ObservableProperty]
    private bool _isNavigating;

    [ObservableProperty]
    private string _navigatingText = Loc.T("hub.loading");

    /// <summary>
    /// True only for catalog id "f1_25" (any case) when install detection also reports the season
    /// pack; set in Load.
    /// </summary>
    [ObservableProperty]
    private bool _hasSeasonPack2026;

    public bool HasTools => Tools.Count > 0;

    public bool HasSetupRoot => !string.IsNullOrWhiteSpace(SetupRoot);

    public string SetupRootDisplay =>
        HasSetupRoot ? SetupRoot : Loc.T("hub.noSetupFolder");

    public string IconPath => SimulatorIcons.RelativePath(CatalogId);

    public bool HasIcon => !string.IsNullOrEmpty(IconPath);

    public bool ShowSharedMemoryHint =>
        CatalogId.Equals("ams2", StringComparison.OrdinalIgnoreCase);

    public string SharedMemoryHintTitle => Loc.T("hub.ams2MemoryTitle");

    public string SharedMemoryHint =>
        Loc.T("hub.ams2MemorySteps", Loc.T("brand.name"));

    public bool ShowUdpHint => SimulatorCatalog.IsF1Title(CatalogId);

    public string UdpHintTitle => Loc.T("hub.f1UdpTitle");

    public string UdpHint =>
        Loc.T("hub.f1UdpSteps", Loc.T("brand.name"));

    public string SeasonPack2026Label => Loc.T("hub.seasonPack2026");

    /// <summary>
    /// Set by the host and called with the current CatalogId; while null, the matching navigation
    /// command does nothing.
    /// </summary>
    public Func<string, Task>? OpenSessions { get; set; }
    public Func<string, Task>? OpenSetups { get; set; }
    /// <summary>
    /// Passed unchanged to the orchestrator on every Play call.
    /// </summary>
    public bool EnsureAgentOnPlay { get; set; }

    public GameTitleViewModel(
        TitleLaunchStore titles,
        SetupPathSettingsStore paths,
        PlayTitleOrchestrator play)
    {
        _titles = titles;
        _paths = paths;
        _play = play;
        // The computed properties below read Loc on each get and have no backing fields, so they
        // must be re-raised by hand here. StatusText is a stored field, so it is recomputed with
        // the same rule Load uses.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SetupRootDisplay));
            OnPropertyChanged(nameof(SharedMemoryHintTitle));
            OnPropertyChanged(nameof(SharedMemoryHint));
            OnPropertyChanged(nameof(UdpHintTitle));
            OnPropertyChanged(nameof(UdpHint));
            OnPropertyChanged(nameof(SeasonPack2026Label));
            StatusText = _sidebarItem?.StatusText ??
                (IsInstalled ? Loc.T("hub.installed") : Loc.T("hub.inCatalog"));
        };
    }

    /// <summary>
    /// HasSetupRoot and SetupRootDisplay are computed from SetupRoot, so nothing else notifies the
    /// view when it changes.
    /// </summary>
    partial void OnSetupRootChanged(string value)
    {
        OnPropertyChanged(nameof(HasSetupRoot));
        OnPropertyChanged(nameof(SetupRootDisplay));
    }

    public void Load(string catalogId, GameTitleItemViewModel? sidebarItem, bool anchorConfig = false)
    {
        _sidebarItem = sidebarItem;
        var entry = SimulatorCatalog.Get(catalogId);
        CatalogId = catalogId;
        DisplayName = entry?.DisplayName ?? catalogId;
        PosterPath = TrackImageService.GetDefaultSimulatorImagePath(
            SimulatorIdMap.ToTrackImageId(catalogId));
        IsInstalled = sidebarItem?.IsInstalled ?? false;
        StatusText = sidebarItem?.StatusText ??
            (IsInstalled ? Loc.T("hub.installed") : Loc.T("hub.inCatalog"));
        SetupRoot = _paths.GetRoot(catalogId);
        ReloadTools();
        ScrollToConfig = anchorConfig;
        IsNavigating = false;
        HasSeasonPack2026 = catalogId.Equals("f1_25", StringComparison.OrdinalIgnoreCase)
                            && InstallDetectionService.HasF125SeasonPack();
        // These computed properties depend on CatalogId, but changing CatalogId does not raise
        // them, so Load raises them after the new id is set.
        OnPropertyChanged(nameof(ShowSharedMemoryHint));
        OnPropertyChanged(nameof(ShowUdpHint));
        OnPropertyChanged(nameof(IconPath));
        OnPropertyChanged(nameof(HasIcon));
    }

    private void ReloadTools()
    {
        Tools.Clear();
        var config = _titles.Get(CatalogId);
        foreach (var t in config.Tools)
        {
            // The flag is set on each tool by comparing its Id with PlayToolId, ignoring case.
            t.IsPlay = string.Equals(t.Id, config.PlayToolId, StringComparison.OrdinalIgnoreCase);
            Tools.Add(t);
        }

        // Selection prefers the play tool and falls back to the first tool. It is null when the
        // list is empty, which turns the selection-based commands into no-ops.
        SelectedTool = Tools.FirstOrDefault(t => t.IsPlay) ?? Tools.FirstOrDefault();
        // HasTools is computed from Tools.Count, so it is raised once the rebuild finishes.
        OnPropertyChanged(nameof(HasTools));
    }

    [RelayCommand]
    private void Play()
    {
        // Titles not marked installed cannot be launched; the command silently does nothing.
        if (!IsInstalled)
            return;

        _play.Play(CatalogId, EnsureAgentOnPlay);
        // Tools and the setup root are re-read from the stores after the launch, so the sheet
        // shows whatever they hold afterwards.
        ReloadTools();
        SetupRoot = _paths.GetRoot(CatalogId);
    }

    [RelayCommand]
    private Task GoToSessions() =>
        NavigateAwayAsync(Loc.T("hub.loadingSessions"), OpenSessions);

    [RelayCommand]
    private Task GoToSetups() =>
        NavigateAwayAsync(Loc.T("hub.loadingSetups"), OpenSetups);

    private async Task NavigateAwayAsync(string text, Func<string, Task>? open)
    {
        // Blocks a second navigation while one is awaiting, for example a double click, and skips
        // it when the host supplied no delegate.
        if (IsNavigating || open == null)
            return;
        IsNavigating = true;
        NavigatingText = text;
        try
        {
            await open(CatalogId);
        }
        finally
        {
            // Runs even if the delegate throws, so the loading overlay never stays stuck; the
            // exception still propagates to the caller.
            IsNavigating = false;
        }
    }

    [RelayCommand]
    private void BrowseSetupRoot()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.T("hub.setupFolderTitle", DisplayName),
            Multiselect = false,
        };
        // A stored root is offered as the starting folder only if it still exists on disk.
        if (!string.IsNullOrWhiteSpace(SetupRoot) && Directory.Exists(SetupRoot))
            dlg.InitialDirectory = SetupRoot;
        // On cancel or an empty selection, the store and SetupRoot are left untouched.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FolderName))
            return;

        _paths.SetRoot(CatalogId, dlg.FolderName);
        SetupRoot = dlg.FolderName;
    }

    [RelayCommand]
    private void AddTool()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("hub.addToolTitle", DisplayName),
            Filter = Loc.T("hub.exeFilter"),
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() != true)
            return;

        var tool = new LaunchTool
        {
            Name = Path.GetFileNameWithoutExtension(dlg.FileName),
            Path = WindowsPathFormat.Normalize(dlg.FileName),
        };
        // When the list is empty, the new tool becomes the play tool, so a title's first tool is
        // always launchable via Play.
        _titles.AddTool(CatalogId, tool, markAsPlay: Tools.Count == 0);
        ReloadTools();
    }

    [RelayCommand]
    private void RemoveTool()
    {
        if (SelectedTool == null)
            return;
        // Removal needs explicit confirmation; cancelling leaves the store unchanged.
        if (!ConfirmDialog.Confirm(
                Loc.T("hub.removeTool", SelectedTool.Name),
                Loc.T("hub.tool"),
                ConfirmDialogKind.Warning,
                Loc.T("hub.remove"),
                Loc.T("common.cancel")))
            return;
        _titles.RemoveTool(CatalogId, SelectedTool.Id);
        ReloadTools();
    }

    [RelayCommand]
    private void MarkAsPlay()
    {
        if (SelectedTool == null)
            return;
        _titles.SetPlayTool(CatalogId, SelectedTool.Id);
        ReloadTools();
    }

    [RelayCommand]
    private void LaunchSelected()
    {
        if (SelectedTool == null)
            return;
        var config = _titles.Get(CatalogId);
        var play = config.PlayTool;
        // The match uses exact Id equality against the stored play tool. When it matches, the
        // launch goes through Play so the install check and refresh apply; any other tool is
        // started by path as a secondary launch.
        if (play != null && SelectedTool.Id == play.Id)
        {
            Play();
            return;
        }
        _play.LaunchSecondary(SelectedTool.Path);
    }

    /// <summary>
    /// Reads the store rather than the tool's IsPlay flag. Returns false when no play tool is
    /// configured.
    /// </summary>
    public bool IsPlayTool(LaunchTool tool)
    {
        var play = _titles.Get(CatalogId).PlayTool;
        return play != null && tool.Id == play.Id;
    }
}
