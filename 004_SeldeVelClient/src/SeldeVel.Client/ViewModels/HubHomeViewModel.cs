/*
 * Backs the hub home screen. It shows a featured installed title, the other installed titles,
 * catalog-only titles, recent session cards, active time-attack challenge cards and user tool
 * shortcuts. RefreshDetectionAsync refreshes the sidebar first, then loads activity and
 * time-attack data in parallel, then rebuilds the title shelves. The sidebar's TitlesChanged event
 * also triggers a shelf rebuild. FeaturedSession is derived from both Featured and ActivityItems,
 * so it is recomputed whenever either changes. Navigation is handed to the host through Action
 * callbacks, while play and tool launches go to PlayTitleOrchestrator.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Launcher;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.ViewModels.Challenges;

namespace SeldeVel.Client.ViewModels;

public partial class HubHomeViewModel : ObservableObject
{
    /// <summary>
    /// ActivityCount limits how many sessions are requested. TimeAttackCount is both the query
    /// limit and the cap applied after cancelled challenges are filtered out, so fewer cards can
    /// show when the returned items include cancelled ones.
    /// </summary>
    private const int ActivityCount = 4;
    private const int TimeAttackCount = 3;

    private readonly SessionRecencyService _recency;
    private readonly GlobalToolStore _tools;
    private readonly PlayTitleOrchestrator _play;
    private readonly GameSidebarViewModel _sidebar;
    private readonly IChallengeReads? _challenges;

    /// <summary>
    /// Each RefreshTimeAttackAsync call takes a new number, and after every await it checks that
    /// the number is still current. If call A takes 1 and call B takes 2, A resumes, sees 1 != 2,
    /// and returns without touching TimeAttackItems.
    /// </summary>
    private int _timeAttackVersion;

    [ObservableProperty]
    private bool _isListenerRunning;

    [ObservableProperty]
    private string _listenerStatusText = Loc.T("status.listenerOffShort");

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFeatured))]
    [NotifyPropertyChangedFor(nameof(FeaturedKicker))]
    private GameTitleItemViewModel? _featured;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFeaturedSession))]
    private ActivityCardViewModel? _featuredSession;

    /// <summary>
    /// This and the other Has* collection flags are not raised automatically; the methods that fill
    /// each collection raise them after filling it.
    /// </summary>
    public bool HasTimeAttack => TimeAttackItems.Count > 0;

    public ObservableCollection<ActivityCardViewModel> ActivityItems { get; } = [];
    public ObservableCollection<GameTitleItemViewModel> OtherInstalled { get; } = [];
    public ObservableCollection<GameTitleItemViewModel> InCatalog { get; } = [];
    public ObservableCollection<GlobalToolItemViewModel> Tools { get; } = [];
    public ObservableCollection<TimeAttackCardViewModel> TimeAttackItems { get; } = [];

    public bool HasFeatured => Featured is not null;
    public bool HasFeaturedSession => FeaturedSession is not null;
    public bool HasActivity => ActivityItems.Count > 0;
    public bool HasOtherInstalled => OtherInstalled.Count > 0;
    public bool HasCatalog => InCatalog.Count > 0;
    public bool HasTools => Tools.Count > 0;

    /// <summary>
    /// Uses the "last played" wording when the featured title has a recorded session, and the
    /// "detected" wording otherwise.
    /// </summary>
    public string FeaturedKicker => Featured?.LastSessionAt is null
        ? Loc.T("hub.featuredDetected")
        : Loc.T("hub.featuredLast");

    /// <summary>
    /// These callbacks are assigned by the host; while one is null, its command does nothing.
    /// </summary>
    public Action<string>? OpenTitle { get; set; }
    public Action<Guid>? OpenSession { get; set; }
    public Action<Guid>? OpenChallenge { get; set; }
    public Action? OpenChallenges { get; set; }
    public bool EnsureAgentOnPlay { get; set; }

    public HubHomeViewModel(
        SessionRecencyService recency,
        GlobalToolStore tools,
        PlayTitleOrchestrator play,
        GameSidebarViewModel sidebar,
        IChallengeReads? challenges = null)
    {
        _challenges = challenges;
        _recency = recency;
        _tools = tools;
        _play = play;
        _sidebar = sidebar;
        // Rebuilds the shelves when the sidebar's titles change, not only at the end of a refresh
        // here.
        _sidebar.TitlesChanged += RebuildShelvesFromSidebar;
        ReloadTools();

        // On a language switch, the kicker is re-raised and each item is asked to re-notify its
        // localized text, so bound labels pick up the new language.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(FeaturedKicker));
            Featured?.NotifyStatusChanged();
            foreach (var item in OtherInstalled)
                item.NotifyStatusChanged();
            foreach (var item in InCatalog)
                item.NotifyStatusChanged();
            foreach (var item in ActivityItems)
                item.NotifyLanguageChanged();
            foreach (var item in TimeAttackItems)
                item.NotifyLanguageChanged();
        };
    }

    public async Task LoadAsync()
    {
        await RefreshDetectionAsync();
    }

    [RelayCommand]
    public async Task RefreshDetectionAsync()
    {
        // Guards against overlapping refreshes. A second call made while one is running returns at
        // once, without waiting for the first.
        if (IsRefreshing) return;
        IsRefreshing = true;
        try
        {
            // Sidebar titles are refreshed first. The shelves are rebuilt last, so
            // UpdateFeaturedSession sees both the new titles and the new activity cards.
            await _sidebar.RefreshAsync();
            await Task.WhenAll(RefreshActivityAsync(), RefreshTimeAttackAsync());
            RebuildShelvesFromSidebar();
        }
        finally
        {
            // Cleared in finally so that a failed refresh does not leave the command blocked.
            IsRefreshing = false;
        }
    }

    public async Task RefreshActivityAsync()
    {
        var sessions = await _recency.GetActivityAsync(ActivityCount);
        ActivityItems.Clear();
        foreach (var s in sessions)
        {
            // The display name falls back to the raw SimulatorId when the catalog has no entry.
            // The poster falls back to the simulator's default image when no track image resolves.
            var catalogId = Shared.Setups.SimulatorIdMap.ToCatalogId(s.SimulatorId);
            var entry = Shared.Setups.SimulatorCatalog.Get(catalogId);
            var trackId = Shared.Setups.SimulatorIdMap.ToTrackImageId(catalogId);
            ActivityItems.Add(new ActivityCardViewModel
            {
                SessionId = s.Id,
                CatalogId = catalogId,
                TrackName = s.TrackName,
                SimulatorName = entry?.DisplayName ?? s.SimulatorId,
                CarModel = s.CarModel,
                SessionType = s.SessionType,
                StartedAt = s.StartedAt,
                BestLapTimeMs = s.BestLapTimeMs,
                IsSeasonPack2026 = s.IsSeasonPack2026,
                PosterPath = TrackImageService.ResolveTrackImagePath(s.SimulatorId, s.TrackName)
                    ?? TrackImageService.GetDefaultSimulatorImagePath(trackId)
            });
        }
        OnPropertyChanged(nameof(HasActivity));
        // Recomputed because ActivityItems was just replaced.
        UpdateFeaturedSession();
    }

    public async Task RefreshTimeAttackAsync()
    {
        // Without a challenge source, the time-attack list is left as it is.
        if (_challenges is null)
            return;

        var version = ++_timeAttackVersion;
        var result = await _challenges.ListAsync("active", null, null, TimeAttackCount);
        if (version != _timeAttackVersion)
            return;

        if (!result.Success || result.Data is null)
        {
            // Only these two codes clear the cards; any other failure keeps the cards already
            // shown.
            if (result.Code is "NOT_FOUND" or "UNAUTHENTICATED")
                ReplaceTimeAttack([]);
            return;
        }

        var cards = result.Data.Items
            .Select(card => new ChallengeCardItem(card))
            .Where(card => !card.IsCancelled)
            .Take(TimeAttackCount)
            .ToList();
        // Fetches the user's standing for every card in parallel. WhenAll keeps the input order,
        // so standings[i] belongs to cards[i]. An unsuccessful standing becomes null on the card.
        var standings = await Task.WhenAll(cards.Select(card => _challenges.MeAsync(card.Id)));
        if (version != _timeAttackVersion)
            return;

        ReplaceTimeAttack(cards
            .Select((card, i) => new TimeAttackCardViewModel(card,
                standings[i]?.Success == true ? standings[i]?.Data : null))
            .ToList());
    }

    private void ReplaceTimeAttack(IReadOnlyList<TimeAttackCardViewModel> items)
    {
        TimeAttackItems.Clear();
        foreach (var item in items)
            TimeAttackItems.Add(item);
        OnPropertyChanged(nameof(HasTimeAttack));
    }

    private void RebuildShelvesFromSidebar()
    {
        OtherInstalled.Clear();
        InCatalog.Clear();

        // Most recent LastSessionAt comes first, and titles with no session count as
        // DateTime.MinValue. For A (played), B and C (never played), the order is A, B, C: A
        // becomes Featured and B, C go to OtherInstalled.
        var ordered = _sidebar.Titles
            .Where(t => t.IsInstalled)
            .OrderByDescending(t => t.LastSessionAt ?? DateTime.MinValue)
            .ThenBy(t => t.DisplayName)
            .ToList();

        // Featured is null when no title is installed.
        Featured = ordered.FirstOrDefault();
        foreach (var t in ordered.Skip(1))
            OtherInstalled.Add(t);

        foreach (var t in _sidebar.Titles.Where(t => !t.IsInstalled).OrderBy(t => t.DisplayName))
            InCatalog.Add(t);

        OnPropertyChanged(nameof(HasOtherInstalled));
        OnPropertyChanged(nameof(HasCatalog));
        UpdateFeaturedSession();
    }

    private void UpdateFeaturedSession()
    {
        // Picks the first activity card, in the order sessions were returned, whose catalog id
        // matches the featured title, ignoring case.
        FeaturedSession = Featured is null
            ? null
            : ActivityItems.FirstOrDefault(a =>
                string.Equals(a.CatalogId, Featured.CatalogId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Discards all wrappers and rebuilds them from the store after every add, edit or removal.
    /// </summary>
    private void ReloadTools()
    {
        Tools.Clear();
        foreach (var tool in _tools.All)
            Tools.Add(new GlobalToolItemViewModel(tool));
        OnPropertyChanged(nameof(HasTools));
    }

    [RelayCommand]
    private void PlayTitle(GameTitleItemViewModel? item)
    {
        // Titles that are not installed cannot be played or opened; the command returns quietly.
        if (item is null || !item.IsInstalled) return;
        _play.Play(item.CatalogId, EnsureAgentOnPlay);
    }

    [RelayCommand]
    private void OpenGame(GameTitleItemViewModel? item)
    {
        if (item is null || !item.IsInstalled) return;
        OpenTitle?.Invoke(item.CatalogId);
    }

    [RelayCommand]
    private void OpenActivity(ActivityCardViewModel? item)
    {
        if (item is null) return;
        OpenSession?.Invoke(item.SessionId);
    }

    [RelayCommand]
    private void OpenTimeAttack(TimeAttackCardViewModel? item)
    {
        if (item is null) return;
        OpenChallenge?.Invoke(item.Id);
    }

    [RelayCommand]
    private void OpenAllTimeAttack()
    {
        OpenChallenges?.Invoke();
    }

    [RelayCommand]
    private void AddTool()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("hub.addShortcutTitle"),
            Filter = Loc.T("hub.exeFilter"),
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true) return;

        // The shortcut's name is the chosen executable's file name without its extension.
        _tools.Add(new GlobalToolShortcut
        {
            Name = Path.GetFileNameWithoutExtension(dialog.FileName),
            Path = dialog.FileName
        });
        ReloadTools();
    }

    [RelayCommand]
    private void EditTool(GlobalToolItemViewModel? item)
    {
        if (item is null) return;

        var dialog = new OpenFileDialog
        {
            Title = Loc.T("hub.changePathTitle", item.Name),
            Filter = Loc.T("hub.exeFilter"),
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true) return;

        // Mutates the existing model in place, persists it through Update, then rebuilds the
        // wrappers so the list shows the new name and path.
        item.Model.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
        item.Model.Path = dialog.FileName;
        _tools.Update(item.Model);
        ReloadTools();
    }

    [RelayCommand]
    private void RemoveTool(GlobalToolItemViewModel? item)
    {
        if (item is null) return;
        // Removal happens only after the user confirms the warning dialog; cancelling leaves the
        // tool in place.
        if (!ConfirmDialog.Confirm(
                Loc.T("hub.removeFromTools", item.Name),
                Loc.T("hub.tools"),
                ConfirmDialogKind.Warning,
                Loc.T("hub.remove"),
                Loc.T("common.cancel"),
                null,
                null))
            return;

        _tools.Remove(item.Id);
        ReloadTools();
    }

    [RelayCommand]
    private void LaunchTool(GlobalToolItemViewModel? item)
    {
        if (item is null) return;
        // Launches the tool by its stored path through the orchestrator.
        _play.LaunchGlobal(item.Path);
    }
}
