/*
 * Turns one recorded session into a hub card: init-only data set once at creation, plus computed
 * text for the date, best lap and car context. When CatalogId is pista_motorsport, the session
 * type is left out of the labels. Localized text is read from Loc.T on each access, so
 * NotifyLanguageChanged must be called after a language switch to refresh bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Helpers;
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.ViewModels;

public class ActivityCardViewModel : ObservableObject
{
    public Guid SessionId { get; init; }
    public string CatalogId { get; init; } = string.Empty;
    public string TrackName { get; init; } = string.Empty;
    public string SimulatorName { get; init; } = string.Empty;
    public string CarModel { get; init; } = string.Empty;
    public string SessionType { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public int BestLapTimeMs { get; init; }
    public string PosterPath { get; init; } = string.Empty;
    public bool IsSeasonPack2026 { get; init; }
    public string SeasonPack2026Label => Loc.T("hub.seasonPack2026");

    /// <summary>
    /// This shows "Simulator · Car", or just the simulator when CarModel is blank.
    /// </summary>
    public string Context => string.IsNullOrWhiteSpace(CarModel)
        ? SimulatorName
        : SimulatorName + " · " + CarModel;

    /// <summary>
    /// The match ignores case, so "Pista_Motorsport" also counts as Pista.
    /// </summary>
    public bool IsPista => string.Equals(CatalogId, "pista_motorsport", StringComparison.OrdinalIgnoreCase);

    public string SessionTypeLabel => IsPista ? string.Empty : SessionTypeLabels.Translate(SessionType);

    /// <summary>Subtítulo de actividad: en Pista no se repite el tipo de sesión (hero igual).</summary>
    public string ActivitySubtitle => IsPista ? Context : SessionTypeLabel + " · " + Context;

    /// <summary>Texto fuera del hero (ej. título de sección).</summary>
    public string FeaturedLine => IsPista
        ? Loc.T("hub.lastSessionLabel") + " · " + DateText
        : $"{Loc.T("hub.lastSessionLabel")} · {DateText} · {SessionTypeLabel}";

    /// <summary>
    /// ToLocalTime treats a Kind of Unspecified as UTC before converting.
    /// </summary>
    public string DateText => StartedAt.ToLocalTime().ToString("dd/MM HH:mm");
    public bool HasBestLap => BestLapTimeMs > 0;

    public string BestLapText
    {
        get
        {
            if (BestLapTimeMs <= 0) return "--:--.---";
            var ts = TimeSpan.FromMilliseconds(BestLapTimeMs);
            // For example, 83456 ms becomes 00:01:23.456, which shows as "01:23.456".
            return $"{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
        }
    }

    /// <summary>
    /// These are only the properties built from Loc.T; DateText and BestLapText use fixed formats
    /// and need no refresh.
    /// </summary>
    public void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(SessionTypeLabel));
        OnPropertyChanged(nameof(ActivitySubtitle));
        OnPropertyChanged(nameof(FeaturedLine));
        OnPropertyChanged(nameof(SeasonPack2026Label));
    }
}
