/*
 * Wraps one session summary DTO for list display. Labels, colors, durations and the image path are
 * derived from the DTO on each read. It also holds UI-only state (cleanup pending, favorite, bulk
 * selection and the Pista phase) that raises change notifications. Pista sessions are recognized
 * by their catalog id and get a different identifier and hidden position details. When the
 * language changes, the caller must call RefreshLanguage so localized text is re-read; setting
 * PistaPhase refreshes the identifier by itself.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Cleanup;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Utilities;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels
{
    public partial class SessionDisplayModel : ObservableObject
    {
        [ObservableProperty]
        private bool _isCleanupPending;

        /// <summary>
        /// The toolkit generates the IsFavorite property, and this attribute also raises a change
        /// for FavoriteLabel, so the toggle text follows the flag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FavoriteLabel))]
        private bool _isFavorite;

        [ObservableProperty]
        private bool _isCheckedForBulk;

        /// <summary>
        /// A plain field, not a generated property: its setter below must also refresh
        /// SessionTypeIdentifier.
        /// </summary>
        private PistaManualPhase? _pistaPhase;

        public SessionSummaryDto Dto { get; }
        internal CleanupScope? OwnerScope { get; set; }

        public string FavoriteLabel => Loc.T(IsFavorite ? "cleanup.removeFavorite" : "cleanup.addFavorite");

        public Guid Id => Dto.Id;
        public string SimulatorId => Dto.SimulatorId;
        public string SessionType => Dto.SessionType;
        public string TrackName => TextEncodingHelper.Sanitize(Dto.TrackName);
        public string CarModel => TextEncodingHelper.Sanitize(Dto.CarModel);
        public int TotalLaps => Dto.TotalLaps;
        public int BestLapTimeMs => Dto.BestLapTimeMs;
        public int FinalPosition => Dto.FinalPosition;
        public int TotalCars => Dto.TotalCars;
        public DateTime StartedAt => Dto.StartedAt;
        public DateTime EndedAt => Dto.EndedAt;

        public bool IsSeasonPack2026 => Dto.IsSeasonPack2026;
        public string SeasonPack2026Label => Loc.T("hub.seasonPack2026");

        /// <summary>
        /// Start time is converted to local time before formatting, so date and time follow the
        /// machine's time zone.
        /// </summary>
        public string DateString => Dto.StartedAt.ToLocalTime().ToString("dd/MM/yyyy");
        public string TimeString => Dto.StartedAt.ToLocalTime().ToString("HH:mm");

        public string BestLapTimeString
        {
            get
            {
                if (Dto.BestLapTimeMs <= 0) return "--:--.---";
                var t = TimeSpan.FromMilliseconds(Dto.BestLapTimeMs);
                return $"{t.Minutes:D2}:{t.Seconds:D2}.{t.Milliseconds:D3}";
            }
        }

        public string DurationString
        {
            get
            {
                // Picks the two largest units, e.g. 1h05m30s gives "1h 5m", 4m07s gives "4m 7s"
                // and 42s gives "42s".
                var d = Dto.EndedAt - Dto.StartedAt;
                if (d.TotalHours >= 1)
                    return $"{(int)d.TotalHours}h {d.Minutes}m";
                if (d.TotalMinutes >= 1)
                    return $"{d.Minutes}m {d.Seconds}s";
                return $"{d.Seconds}s";
            }
        }

        /// <summary>
        /// Compares the catalog id, not the raw simulator id, so any raw id that maps to the Pista
        /// catalog entry counts.
        /// </summary>
        private bool IsPista => SimulatorIdMap.ToCatalogId(Dto.SimulatorId) == "pista_motorsport";

        /// <summary>Pista sessions without a final position have no leaderboard data — hide position row.</summary>
        public bool ShowPositionRow => !IsPista || Dto.FinalPosition > 0;

        /// <summary>Pista sessions have no total cars count — hide the "/ N cars" suffix.</summary>
        public bool ShowTotalCars => !IsPista;

        public string SessionTypeIdentifier
        {
            get
            {
                var sim = Dto.SimulatorId;
                if (IsPista)
                {
                    var pistaLabel = $"[{SimulatorIdMap.ToDisplayName(sim).ToUpper()}]";
                    // The phase key is built from the enum value's name, and the localized text is
                    // uppercased. With no phase set, only the bracketed simulator name is shown.
                    return _pistaPhase.HasValue ? $"{pistaLabel} {Loc.T($"pista.manual.phase.{_pistaPhase.Value}").ToUpper()}" : pistaLabel;
                }
                // Non-Pista example: the simulator display name in brackets, then the session type
                // in upper case, such as "[Name] RACE".
                return $"[{SimulatorIdMap.ToDisplayName(sim)}] {Dto.SessionType.ToUpper()}";
            }
        }

        /// <summary>
        /// Only these two are raised; other localized text on this model is re-read only when its
        /// own notification fires.
        /// </summary>
        public void RefreshLanguage()
        {
            OnPropertyChanged(nameof(SessionTypeIdentifier));
            OnPropertyChanged(nameof(SeasonPack2026Label));
        }

        /// <summary>
        /// Tries the track-specific image first and falls back to the simulator's default image
        /// when no track image is resolved.
        /// </summary>
        public string ImagePath =>
            TrackImageService.ResolveTrackImagePath(Dto.SimulatorId, Dto.TrackName)
            ?? TrackImageService.GetDefaultSimulatorImagePath(Dto.SimulatorId);

        public SolidColorBrush SessionBadgeForeground
        {
            get
            {
                // The matching ignores case, and the English and Spanish spellings pick the same
                // dark text for qualifying and practice badges. Every other type, including race,
                // gets white text.
                var resourceKey = Dto.SessionType.ToLower() switch
                {
                    "qualifying" or "qualy" or "practice" or "práctica" => "DarkObsidianBrush",
                    _ => "PureOpticalWhiteBrush"
                };
                // With no running application, or a key that does not resolve to a
                // SolidColorBrush, a new white brush is returned instead.
                return Application.Current?.Resources[resourceKey] as SolidColorBrush ?? new SolidColorBrush(Colors.White);
            }
        }

        public SolidColorBrush SessionBadgeBackground
        {
            get
            {
                var resourceKey = Dto.SessionType.ToLower() switch
                {
                    "race" or "carrera" => "ActionRedBrush",
                    "qualifying" or "qualy" => "AmarilloSolBrush",
                    "practice" or "práctica" => "CelesteArgentinaBrush",
                    _ => "DeepSteelBrush"
                };
                // Unknown session types use the neutral steel resource, and a failed lookup falls
                // back to a new gray brush.
                return Application.Current?.Resources[resourceKey] as SolidColorBrush ?? new SolidColorBrush(Colors.Gray);
            }
        }

        /// <summary>
        /// The border reuses the background brush, so each badge's border always matches its fill.
        /// </summary>
        public SolidColorBrush SessionBadgeBorder => SessionBadgeBackground;

        /// <summary>Pista manual phase (clasificación/carrera).</summary>
        public PistaManualPhase? PistaPhase
        {
            get => _pistaPhase;
            set
            {
                // Setting the same value does nothing. A new value, including null, is stored and
                // the identifier label is re-raised, because it includes the phase text.
                if (_pistaPhase == value) return;
                _pistaPhase = value;
                OnPropertyChanged(nameof(SessionTypeIdentifier));
            }
        }

        public SessionDisplayModel(SessionSummaryDto dto)
        {
            Dto = dto;
        }
    }
}
