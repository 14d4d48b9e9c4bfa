/*
 * Turns a race description typed as text into a fuel plan: it parses race length, lap time, fuel
 * per lap, safety laps and tank capacity, then derives total laps, total fuel, stint count and
 * fuel per stint as computed properties. Each input re-notifies the results it feeds. Time and
 * laps modes each park their inputs in a ModeDraft; changing RaceType saves the visible fields to
 * the outgoing draft and loads the incoming one, while _applyingMode blocks that swap during
 * programmatic loads. Lap time lives outside the drafts, so both modes share it. On a unit-system
 * change the fuel and tank values in both drafts are converted and reloaded, and the labels are
 * re-raised.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.ViewModels;

public partial class FuelCalculatorViewModel : ObservableObject
{
    public FuelCalculatorViewModel()
    {
        // Records the system the fuel fields start in, so the first UnitsChanged converts from the
        // right system.
        _appliedUnitSystem = UnitDisplay.Instance.CurrentSystem;
        Loc.Instance.LanguageChanged += (_, _) => RaiseUnitLabels();
        UnitDisplay.Instance.UnitsChanged += OnUnitsChanged;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalLaps), nameof(TotalFuelRequired),
                              nameof(StintsCount), nameof(FuelPerStint))]
    private bool _includeFormationLap;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalLaps), nameof(TotalFuelRequired),
                              nameof(StintsCount), nameof(FuelPerStint))]
    private bool _includeInLap;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalLaps), nameof(TotalFuelRequired),
                              nameof(StintsCount), nameof(FuelPerStint))]
    private string _raceType = "Tiempo";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalLaps), nameof(TotalFuelRequired),
                              nameof(StintsCount), nameof(FuelPerStint))]
    private string _raceValueText = string.Empty;

    // Each mode (Tiempo / Vueltas) keeps its own draft so switching between
    // them preserves the formula's inputs instead of wiping them.
    private readonly ModeDraft _timeDraft = new();
    private readonly ModeDraft _lapsDraft = new();
    /// <summary>
    /// True while fields are filled from code, so that setting RaceType does not trigger a draft
    /// save and load in OnRaceTypeChanged.
    /// </summary>
    private bool _applyingMode;
    /// <summary>
    /// Unit system the fuel-per-lap and tank numbers are currently written in; conversions start
    /// from it.
    /// </summary>
    private string _appliedUnitSystem = "metric";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalLaps), nameof(TotalFuelRequired),
                              nameof(StintsCount), nameof(FuelPerStint))]
    private string _lapTimeMinutesText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalLaps), nameof(TotalFuelRequired),
                              nameof(StintsCount), nameof(FuelPerStint))]
    private string _lapTimeSecondsText = string.Empty;

    /// <summary>
    /// Fuel per lap does not change the lap count, so TotalLaps is not re-notified here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalFuelRequired),
                              nameof(StintsCount), nameof(FuelPerStint))]
    private string _fuelPerLapText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalLaps), nameof(TotalFuelRequired),
                              nameof(StintsCount), nameof(FuelPerStint))]
    private string _safetyLapsText = string.Empty;

    /// <summary>
    /// Tank capacity only splits the fuel into stints, so it notifies only the stint results.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StintsCount), nameof(FuelPerStint))]
    private string _tankCapacityText = string.Empty;

    public string FuelPerLapLabel =>
        Loc.T("fuel.perLap", UnitDisplay.Instance.FuelUnitWord);
    public string TankCapacityLabel =>
        Loc.T("fuel.tankCapacity", UnitDisplay.Instance.FuelUnitWord);
    public string FuelUnitShort => UnitDisplay.Instance.FuelUnitShort;
    public string FuelUnitWord => UnitDisplay.Instance.FuelUnitWord;

    /// <summary>
    /// Takes a comma or a dot as the decimal mark and parses with the invariant culture, so " 2,5 "
    /// gives 2.5. It returns null for blank text, text that does not parse, NaN, infinity or
    /// negative numbers.
    /// </summary>
    private static double? ParseDouble(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (!double.TryParse(text.Trim().Replace(',', '.'),
                             NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return null;
        return double.IsFinite(value) && value >= 0 ? value : null;
    }

    /// <summary>
    /// Values of zero or less become empty fields. Both drafts get the same fuel and tank values,
    /// then time mode is shown.
    /// </summary>
    public void LoadFromDiary(double displayFuel, double lapMinutes, double lapSeconds, double displayTank)
    {
        // Seed both drafts with the diary data.
        var fuel = displayFuel > 0 ? displayFuel.ToString("F3", CultureInfo.InvariantCulture) : string.Empty;
        var tank = displayTank > 0 ? displayTank.ToString("F1", CultureInfo.InvariantCulture) : string.Empty;
        ResetDraft(_timeDraft, fuel, tank);
        ResetDraft(_lapsDraft, fuel, tank);

        // Guards the RaceType assignment, so the swap does not save the current visible fields
        // over the drafts that were just reset.
        _applyingMode = true;
        RaceType = "Tiempo";
        LapTimeMinutesText = lapMinutes > 0 ? lapMinutes.ToString(CultureInfo.InvariantCulture) : string.Empty;
        // Minutes are written unformatted, while seconds keep three decimals.
        LapTimeSecondsText = lapSeconds > 0 ? lapSeconds.ToString("F3", CultureInfo.InvariantCulture) : string.Empty;
        LoadVisible(_timeDraft);
        _applyingMode = false;
    }

    private static void ResetDraft(ModeDraft draft, string fuel, string tank)
    {
        draft.RaceValue = string.Empty;
        draft.FuelPerLap = fuel;
        draft.TankCapacity = tank;
        draft.SafetyLaps = string.Empty;
        draft.Formation = false;
        draft.InLap = false;
    }

    private sealed class ModeDraft
    {
        public string RaceValue { get; set; } = string.Empty;
        public string FuelPerLap { get; set; } = string.Empty;
        public string TankCapacity { get; set; } = string.Empty;
        public string SafetyLaps { get; set; } = string.Empty;
        public bool Formation { get; set; }
        public bool InLap { get; set; }
    }

    private void SaveVisible(ModeDraft draft)
    {
        draft.RaceValue = RaceValueText;
        draft.FuelPerLap = FuelPerLapText;
        draft.TankCapacity = TankCapacityText;
        draft.SafetyLaps = SafetyLapsText;
        draft.Formation = IncludeFormationLap;
        draft.InLap = IncludeInLap;
    }

    private void LoadVisible(ModeDraft draft)
    {
        _applyingMode = true;
        RaceValueText = draft.RaceValue;
        FuelPerLapText = draft.FuelPerLap;
        TankCapacityText = draft.TankCapacity;
        SafetyLapsText = draft.SafetyLaps;
        IncludeFormationLap = draft.Formation;
        IncludeInLap = draft.InLap;
        _applyingMode = false;
    }

    /// <summary>
    /// Any value other than "Vueltas" counts as time mode. Switching to "Vueltas" saves the fields
    /// into _timeDraft and shows _lapsDraft; the reverse swap goes the other way.
    /// </summary>
    partial void OnRaceTypeChanged(string value)
    {
        if (_applyingMode)
            return;
        // Park the outgoing mode's inputs and show the incoming mode's.
        var toLaps = value == "Vueltas";
        SaveVisible(toLaps ? _timeDraft : _lapsDraft);
        LoadVisible(toLaps ? _lapsDraft : _timeDraft);
    }

    /// <summary>
    /// Uses the same rule as OnRaceTypeChanged: only "Vueltas" selects the laps draft.
    /// </summary>
    private ModeDraft ActiveDraft => RaceType == "Vueltas" ? _lapsDraft : _timeDraft;

    private double? RaceValue => ParseDouble(RaceValueText);
    private int? LapTimeMinutes
    {
        get
        {
            var minutes = ParseDouble(LapTimeMinutesText);
            // Truncates fractional minutes, so "1.9" counts as 1 minute.
            return minutes.HasValue ? (int)minutes.Value : null;
        }
    }
    private double? LapTimeSeconds => ParseDouble(LapTimeSecondsText);
    private double? FuelPerLap => ParseDouble(FuelPerLapText);
    private double? SafetyLaps => ParseDouble(SafetyLapsText);
    private double? TankCapacity => ParseDouble(TankCapacityText);

    /// <summary>
    /// Missing parts count as zero; 1 minute and 32.5 seconds give 92.5.
    /// </summary>
    public double LapTimeInSeconds =>
        (LapTimeMinutes ?? 0) * 60.0 + (LapTimeSeconds ?? 0);

    /// <summary>
    /// In time mode the race value is minutes, divided by lap time and rounded up. For example, 60
    /// minutes at 92.5 s per lap gives 3600 / 92.5 ≈ 38.92, which becomes 39. In laps mode the
    /// value is returned as typed, fractions included. A missing race value or zero lap time yields
    /// 0.
    /// </summary>
    public double EstimatedBaseLaps
    {
        get
        {
            if (RaceValue is not { } raceValue)
                return 0;

            if (RaceType == "Tiempo")
            {
                var lapSeconds = LapTimeInSeconds;
                if (lapSeconds <= 0)
                    return 0;
                return Math.Ceiling((raceValue * 60) / lapSeconds);
            }

            return raceValue;
        }
    }

    /// <summary>
    /// Adds safety laps plus one each for formation and in-lap; 39 base laps + 2 safety + both
    /// flags gives 43.
    /// </summary>
    public double TotalLaps
    {
        get
        {
            var safety = SafetyLaps ?? 0;
            if (IncludeFormationLap)
                safety += 1;
            if (IncludeInLap)
                safety += 1;
            return EstimatedBaseLaps + safety;
        }
    }

    /// <summary>
    /// A missing fuel-per-lap value makes this 0; 43 laps × 2.5 gives 107.5.
    /// </summary>
    public double TotalFuelRequired =>
        TotalLaps * (FuelPerLap ?? 0);

    /// <summary>
    /// Falls back to a single stint when the tank or the total fuel is unknown or zero. Otherwise
    /// it rounds up, so 107.5 / 50 = 2.15 gives 3.
    /// </summary>
    public int StintsCount
    {
        get
        {
            var tank = TankCapacity ?? 0;
            if (tank <= 0 || TotalFuelRequired <= 0)
                return 1;
            return (int)Math.Ceiling(TotalFuelRequired / tank);
        }
    }

    public double FuelPerStint
    {
        get
        {
            var stints = StintsCount;
            // Splits the total evenly across stints: 107.5 / 3 ≈ 35.83 per stint.
            return stints <= 1 ? TotalFuelRequired : TotalFuelRequired / stints;
        }
    }

    private void OnUnitsChanged(object? sender, EventArgs e)
    {
        // Converts from the previously applied system before recording the new one; reversing
        // these steps would make the conversion a no-op.
        var newSystem = UnitDisplay.Instance.CurrentSystem;
        ConvertFuelFields(_appliedUnitSystem, newSystem);
        _appliedUnitSystem = newSystem;
        RaiseUnitLabels();
    }

    private void RaiseUnitLabels()
    {
        OnPropertyChanged(nameof(FuelPerLapLabel));
        OnPropertyChanged(nameof(TankCapacityLabel));
        OnPropertyChanged(nameof(FuelUnitShort));
        OnPropertyChanged(nameof(FuelUnitWord));
    }

    // Convert the volume inputs (fuel per lap, tank capacity) in BOTH modes
    // between unit systems, keeping the typed numbers consistent with the
    // new labels.
    private void ConvertFuelFields(string fromSystem, string toSystem)
    {
        if (UnitPreference.AreSame(fromSystem, toSystem))
            return;
        // Persist the visible inputs first, convert both drafts, reload.
        SaveVisible(ActiveDraft);
        ConvertDraft(_timeDraft, fromSystem, toSystem);
        ConvertDraft(_lapsDraft, fromSystem, toSystem);
        LoadVisible(ActiveDraft);
    }

    /// <summary>
    /// Only values that parse are converted; blank or invalid text is left as it is. Fuel keeps
    /// three decimals and tank one, matching LoadFromDiary's formatting.
    /// </summary>
    private static void ConvertDraft(ModeDraft draft, string fromSystem, string toSystem)
    {
        if (ParseDouble(draft.FuelPerLap) is { } fuel)
            draft.FuelPerLap = UnitDisplay.ConvertFuel(fuel, fromSystem, toSystem).ToString("F3", CultureInfo.InvariantCulture);
        if (ParseDouble(draft.TankCapacity) is { } tank)
            draft.TankCapacity = UnitDisplay.ConvertFuel(tank, fromSystem, toSystem).ToString("F1", CultureInfo.InvariantCulture);
    }
}
