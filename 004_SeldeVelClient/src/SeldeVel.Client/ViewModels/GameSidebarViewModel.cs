/*
 * Holds the sidebar's list of simulator titles and keeps each title's install and recent-play
 * state current. The constructor adds one item per catalog entry, in catalog order. RefreshAsync
 * runs install and season-pack detection on the thread pool and reads last-session times. It then
 * updates every item, passes any detected paths to the title store, reorders the list and raises
 * TitlesChanged. Play and Open ignore null or uninstalled items and hand the catalog id to the
 * orchestrator or to the OpenTitle callback.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Services.Launcher;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class GameSidebarViewModel : ObservableObject
{
    private readonly SessionRecencyService _recency;
    private readonly TitleLaunchStore _titles;
    private readonly PlayTitleOrchestrator _play;

    public ObservableCollection<GameTitleItemViewModel> Titles { get; } = new();

    public GameSidebarViewModel(
        SessionRecencyService recency,
        TitleLaunchStore titles,
        PlayTitleOrchestrator play)
    {
        _recency = recency;
        _titles = titles;
        _play = play;

        foreach (SimulatorCatalogEntry entry in SimulatorCatalog.All)
            Titles.Add(new GameTitleItemViewModel(entry));
    }

    public event Action? TitlesChanged;

    public Action<string>? OpenTitle { get; set; }
    public bool EnsureAgentOnPlay { get; set; }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        var evidence = await Task.Run(InstallDetectionService.DetectAll);
        bool hasSeasonPack = await Task.Run(InstallDetectionService.HasF125SeasonPack);
        var recency = await _recency.GetLastSessionByCatalogAsync();

        foreach (GameTitleItemViewModel t in Titles)
        {
            t.HasSeasonPack2026 = hasSeasonPack && t.CatalogId.Equals("f1_25", StringComparison.OrdinalIgnoreCase);

            // A title missing from the detection results gets InstallEvidence.None, so its earlier
            // install state and path are overwritten rather than kept.
            evidence.TryGetValue(t.CatalogId, out InstallEvidence? ev);
            ev ??= InstallEvidence.None;

            t.IsInstalled = ev.IsInstalled;
            t.DetectedPath = ev.DetectedPath;
            t.LastSessionAt = recency.TryGetValue(t.CatalogId, out DateTime last) ? last : null;

            // A blank path leaves the store untouched, so only real detections are recorded.
            if (!string.IsNullOrWhiteSpace(ev.DetectedPath))
                _titles.SetDetectedPath(t.CatalogId, ev.DetectedPath);
        }

        // Installed titles come first, newest session first; a null session sorts after any date
        // under descending order. Uninstalled titles follow in DisplayName order, and ties among
        // installed titles keep their previous order because LINQ ordering is stable. Example:
        // installed A (session set), installed B (none), uninstalled "Zeta" and "Alpha" give A, B,
        // Alpha, Zeta.
        List<GameTitleItemViewModel> sorted = Titles
            .OrderByDescending(t => t.IsInstalled)
            .ThenByDescending(t => t.IsInstalled ? t.LastSessionAt : null)
            .ThenBy(t => t.IsInstalled ? 0 : 1)
            .ThenBy(t => t.IsInstalled ? string.Empty : t.DisplayName)
            .ToList();

        // Items are cleared and re-added in place because the collection instance is get-only and
        // bound.
        Titles.Clear();
        foreach (GameTitleItemViewModel item in sorted)
            Titles.Add(item);

        TitlesChanged?.Invoke();
    }

    [RelayCommand]
    private void Play(GameTitleItemViewModel? item)
    {
        if (item is null || !item.IsInstalled) return;
        _play.Play(item.CatalogId, EnsureAgentOnPlay);
    }

    [RelayCommand]
    private void Open(GameTitleItemViewModel? item)
    {
        if (item is null || !item.IsInstalled) return;
        OpenTitle?.Invoke(item.CatalogId);
    }

    public GameTitleItemViewModel? Find(string catalogId)
    {
        // The incoming id goes through SimulatorIdMap first, so callers may pass an id form other
        // than the catalog one; matching ignores case.
        var id = SimulatorIdMap.ToCatalogId(catalogId);
        return Titles.FirstOrDefault(t => t.CatalogId.Equals(id, StringComparison.OrdinalIgnoreCase));
    }
}
