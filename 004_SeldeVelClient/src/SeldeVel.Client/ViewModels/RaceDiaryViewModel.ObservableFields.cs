/*
 * Holds the bindable state of the race diary panel as private fields. The CommunityToolkit
 * ObservableProperty generator turns each field into a public property that raises PropertyChanged
 * when its value changes. The fields cover best-lap and gain texts, field-timing hints, session
 * averages, filter selections and the quick-setup form. Fields marked NotifyPropertyChangedFor
 * also notify a dependent display property declared elsewhere in the class.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Components;
using SeldeVel.Shared.Models;

namespace SeldeVel.Client.ViewModels
{
    /// <summary>
    /// ViewModel für das Fahrtenbuch-Panel.
    /// </summary>
    public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, ILapCursorHost
    {
        /// <summary>
        /// Setting TheoreticalBestText through the generated property also raises PropertyChanged
        /// for TheoreticalBestDisplay, so bindings on that property refresh. Writing the backing
        /// field directly skips both notifications.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TheoreticalBestDisplay))]
        private string _theoreticalBestText = string.Empty;

        /// <summary>
        /// Changes also notify PotentialGainDisplay, in the same way as TheoreticalBestText.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PotentialGainDisplay))]
        private string _potentialGainText = string.Empty;

        // -- Field-timing hints -------------------------------------------
        // Als vorformatierte Strings gehalten, damit das XAML direkt binden kann.
        [ObservableProperty]
        private string _fieldTimingHint = string.Empty;

        [ObservableProperty]
        private string _rivalCompareHint = string.Empty;

        /// <summary>
        /// The type is nullable, so no rival row is selected until a value is assigned.
        /// </summary>
        [ObservableProperty]
        private FieldTimingRow? _rivalToAdd;

        /// <summary>
        /// This field is nullable, so it can hold no average at all. Each change also notifies
        /// SessionAvgFuelPerLapShown.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SessionAvgFuelPerLapShown))]
        private double? _sessionAvgFuelPerLap;

        [ObservableProperty]
        private double? _sessionAvgLapTimeSeconds;

        /// <summary>
        /// Seconds, minutes and the string form are separate fields, and nothing here keeps them
        /// consistent with each other. Callers must update all three together.
        /// </summary>
        [ObservableProperty]
        private int? _sessionAvgLapTimeMinutes;

        /// <summary>
        /// This field is nullable, and each change also notifies SessionEstTankCapacityShown.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SessionEstTankCapacityShown))]
        private double? _sessionEstTankCapacity;

        [ObservableProperty]
        private string _sessionAvgLapTimeString = string.Empty;

        /// <summary>
        /// The four wear fields (FL, FR, RL, RR) are non-nullable doubles, so they read 0 until
        /// they are set.
        /// </summary>
        [ObservableProperty]
        private double _sessionAvgWearFL;

        [ObservableProperty]
        private double _sessionAvgWearFR;

        [ObservableProperty]
        private double _sessionAvgWearRL;

        [ObservableProperty]
        private double _sessionAvgWearRR;

        /// <summary>
        /// The energy averages are held as preformatted strings, like the hints above.
        /// </summary>
        [ObservableProperty]
        private string _sessionAvgEnergyDelta = string.Empty;

        [ObservableProperty]
        private string _sessionAvgEnergyRemaining = string.Empty;

        [ObservableProperty]
        private string _sessionAvgEnergyDeploy = string.Empty;

        [ObservableProperty]
        private string? _gameContextCatalogId;

        // -- Persistente Filter-Auswahl -----------------------------------
        [ObservableProperty]
        private bool _showFavoritesOnly;

        /// <summary>
        /// The starting value is this exact label text, so the selection begins on that entry.
        /// </summary>
        [ObservableProperty]
        private string _selectedFilterSimulator = "Alle Simulatoren";

        [ObservableProperty]
        private string _selectedFilterSessionType = "Alle Sessions";

        [ObservableProperty]
        private string _selectedFilterCar = "Alle Wagen";

        [ObservableProperty]
        private string _selectedFilterTrack = "Alle Strecken";

        [ObservableProperty]
        private string _selectedFilterDuration = "Alle Längen";

        [ObservableProperty]
        private string _selectedFilterDate = "Alle Termine";

        [ObservableProperty]
        private DateTime? _selectedFilterCustomDate;

        // -- Quick-Setup-Felder im Setup-Panel-Empty-State ----------------
        /// <summary>Name field in quick-setup empty state.</summary>
        [ObservableProperty]
        private string _quickSetupName = string.Empty;

        /// <summary>Optional note field in quick-setup empty state.</summary>
        [ObservableProperty]
        private string _quickSetupNote = string.Empty;

        /// <summary>Status hint under quick-setup save button (success/error).</summary>
        [ObservableProperty]
        private string _quickSetupStatus = string.Empty;

        /// <summary>Car currently detected for the quick setup.</summary>
        [ObservableProperty]
        private string _quickDetectedCar = string.Empty;

        /// <summary>Track currently detected for the quick setup.</summary>
        [ObservableProperty]
        private string _quickDetectedTrack = string.Empty;

        // Hat der User auf "Setup bestätigen" geklickt?
        [ObservableProperty]
        private bool _hasPickedQuickSetup;
    }
}
