/*
 * Holds one sidebar row. Fixed catalog data is copied in the constructor, and the sidebar's
 * refresh sets install, path, session and season-pack state. StatusText and Icon are computed on
 * each read. The attributes raise change notifications for them when their inputs change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Launcher;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class GameTitleItemViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(Icon))]
    private bool _isInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private DateTime? _lastSessionAt;

    [ObservableProperty]
    private string? _detectedPath;

    [ObservableProperty]
    private bool _hasSeasonPack2026;

    public string CatalogId { get; }
    public string DisplayName { get; }
    public bool IsComingSoon { get; }
    public string Initials { get; }
    public string? PosterPath { get; }
    public string? IconPath { get; }

    public bool HasIcon => !string.IsNullOrEmpty(IconPath);

    /// <summary>
    /// Loaded again on every read; nothing is cached here.
    /// </summary>
    public System.Windows.Media.ImageSource Icon => SimulatorIcons.Load(CatalogId, !IsInstalled);

    public string SeasonPack2026Label => Loc.T("hub.seasonPack2026");

    public string StatusText
    {
        // Checks in priority order: coming soon wins even when installed, then not installed, then
        // last session shown as local day/month, otherwise ready.
        get
        {
            if (IsComingSoon) return Loc.T("hub.comingSoonStatus");
            if (!IsInstalled) return Loc.T("hub.inCatalogStatus");
            if (LastSessionAt is { } last)
                return Loc.T("hub.lastSession", last.ToLocalTime().ToString("dd/MM"));

            return Loc.T("hub.readyStatus");
        }
    }

    public GameTitleItemViewModel(SimulatorCatalogEntry entry)
    {
        CatalogId = entry.Id;
        DisplayName = entry.DisplayName;
        IsComingSoon = entry.IsComingSoon;
        Initials = SidebarPlaceholder.Initials(entry.Id);
        PosterPath = TrackImageService.GetDefaultSimulatorImagePath(SimulatorIdMap.ToTrackImageId(entry.Id));
        IconPath = SimulatorIcons.RelativePath(entry.Id);
    }

    /// <summary>
    /// Forces bindings to re-read StatusText without changing any field.
    /// </summary>
    public void NotifyStatusChanged() => OnPropertyChanged(nameof(StatusText));
}
