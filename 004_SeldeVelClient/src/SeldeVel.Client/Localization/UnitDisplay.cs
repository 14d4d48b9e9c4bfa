/*
 * Converts internal metric measurements (km/h, °C, liters, mm, bar, m/s) into the chosen unit
 * system and supplies localized unit labels for code and XAML. A single shared instance holds the
 * normalized system token. Bootstrap reads the token from the settings store at startup,
 * AttachStore reconciles it with a later store, and SetSystem changes and saves it. Every change
 * goes through Apply, which updates the token before raising notifications, so handlers and
 * bindings read the new value. A language change raises the same display notifications, because
 * the unit labels come from Loc.T.
 */
using System.ComponentModel;
using SeldeVel.Client.Services;

namespace SeldeVel.Client.Localization;

/// <summary>
/// Conversions from SeldeVel's internal metric units to the persisted <c>ui_units</c> preference
/// (<c>metric</c> / <c>imperial</c>).
///
/// Bound to views via the indexer on <see cref="Instance"/> so XAML can resolve
/// <c>{Binding Source={x:Static loc:UnitDisplay.Instance}, Path=[SpeedUnit]}</c>.
/// </summary>
public sealed class UnitDisplay : INotifyPropertyChanged
{
    /// <summary>
    /// Multiplying factors from metric to imperial; for example 100 km/h × KmhToMph ≈ 62.14, which
    /// FormatSpeed rounds to 62.
    /// </summary>
    public const double KmhToMph = 0.621371192;
    public const double LitersToGallons = 0.26417205235814845;
    public const double MmToInches = 0.03937007874015748;
    public const double BarToPsi = 14.5037738;
    public const double MsToMph = 2.23693629;

    public static UnitDisplay Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Unit switched via <see cref="SetSystem"/> (e.g. Settings).</summary>
    public event EventHandler? UnitsChanged;

    /// <summary>
    /// Always holds a value returned by UnitPreference.Normalize, which lets IsImperial compare
    /// with ==.
    /// </summary>
    private string _currentSystem = UnitPreference.DefaultSystem;
    /// <summary>
    /// Null until Bootstrap or AttachStore runs; if it is still null when Apply saves, Apply
    /// creates a new store for that save.
    /// </summary>
    private AppSettingsStore? _store;

    private UnitDisplay()
    {
        // The singleton never unsubscribes, so labels re-resolve on every language switch for the
        // life of the app.
        Loc.Instance.LanguageChanged += (_, _) => RaiseDisplayChanged();
    }

    /// <summary>
    /// Lê <see cref="AppSettings.UiUnits"/> antes do login.
    /// </summary>
    public static void Bootstrap()
    {
        var store = new AppSettingsStore();
        // Sets the field directly rather than through Apply, so no notifications are raised and
        // nothing is saved back.
        Instance._currentSystem = UnitPreference.Normalize(store.Current.UiUnits);
        Instance._store = store;
    }

    /// <summary>Usa as definições guardadas depois do perfil/config carregar.</summary>
    public void AttachStore(AppSettingsStore store)
    {
        _store = store;
        var fromUser = UnitPreference.Normalize(store.Current.UiUnits);
        if (!UnitPreference.AreSame(fromUser, _currentSystem))
        {
            // persist is false because the value was just read from this store.
            Apply(fromUser, persist: false);
        }
    }

    /// <summary>Normalized persisted token (<c>metric</c> or <c>imperial</c>).</summary>
    public string CurrentSystem => _currentSystem;

    public bool IsImperial => _currentSystem == UnitPreference.Imperial;

    /// <summary>Switch metric/imperial and persist preference to
    /// <c>ui_units</c>. Returns <c>true</c> only when the effective unit system
    /// changes.</summary>
    public bool SetSystem(string unitSystem)
    {
        var incoming = UnitPreference.Normalize(unitSystem);
        // Comparison is on normalized tokens, so passing "US" while the current system is
        // "imperial" returns false and saves nothing.
        if (UnitPreference.AreSame(incoming, _currentSystem))
        {
            return false;
        }

        Apply(incoming, persist: true);
        return true;
    }

    public float FromKmh(float kmh) => IsImperial ? (float)(kmh * KmhToMph) : kmh;

    public double FromKmh(double kmh) => IsImperial ? kmh * KmhToMph : kmh;

    /// <summary>
    /// For example 25 °C → 25 × 9 / 5 + 32 = 77 °F.
    /// </summary>
    public float FromCelsius(float c) => IsImperial ? (c * 9f / 5f) + 32f : c;

    public double FromLiters(double liters) => IsImperial ? liters * LitersToGallons : liters;

    public float FromMm(float mm) => IsImperial ? (float)(mm * MmToInches) : mm;

    public float FromBar(float bar) => IsImperial ? (float)(bar * BarToPsi) : bar;

    public float FromMetersPerSecond(float ms) => IsImperial ? (float)(ms * MsToMph) : ms;

    /// <summary>Fuel amount on display (L or gal) → liters.</summary>
    public double ToLiters(double displayFuel) => IsImperial ? displayFuel / LitersToGallons : displayFuel;

    /// <summary>Converte um valor de combustível entre sistemas
    /// (<c>metric</c>/<c>imperial</c>).</summary>
    public static double ConvertFuel(double value, string fromSystem, string toSystem)
    {
        var from = UnitPreference.Normalize(fromSystem);
        var to = UnitPreference.Normalize(toSystem);
        if (UnitPreference.AreSame(from, to))
        {
            return value;
        }

        // Normalize yields only metric or imperial, so once the two differ, every case other than
        // metric→imperial is imperial→metric; 10 L becomes about 2.64 gal and converts back to 10.
        return from == UnitPreference.Metric && to == UnitPreference.Imperial
            ? value * LitersToGallons
            : value / LitersToGallons;
    }

    public string FormatSpeed(float kmh) => $"{FromKmh(kmh):0} {SpeedUnit}";

    public string FormatTemp(float celsius) => $"{FromCelsius(celsius):0}{TempUnit}";

    public string FormatTempRange(float avgCelsius, float peakCelsius) =>
        $"{FromCelsius(avgCelsius):0}{TempUnit} / {Loc.T("diary.peak")}: {FromCelsius(peakCelsius):0}{TempUnit}";

    public string FormatFuel(double liters, string numberFormat = "F2") =>
        $"{FromLiters(liters).ToString(numberFormat)} {FuelUnitShort}";

    /// <summary>
    /// Both branches print four decimals; 2.5 mm shows as 0.0984 in imperial.
    /// </summary>
    public string FormatWear(float mm) => IsImperial ? $"{FromMm(mm):F4} {WearUnit}" : $"{mm:F4} {WearUnit}";

    public string FormatPressure(float bar) => $"{FromBar(bar):F2} {PressureUnit}";

    public string FormatWind(float metersPerSecond) => $"{FromMetersPerSecond(metersPerSecond):0} {WindUnit}";

    public string SpeedUnit => Loc.T(IsImperial ? "unit.mph" : "unit.kmh");

    public string TempUnit => Loc.T(IsImperial ? "unit.fahrenheit" : "unit.celsius");

    public string FuelUnitShort => Loc.T(IsImperial ? "unit.gal" : "unit.l");

    public string FuelUnitWord => Loc.T(IsImperial ? "unit.gallons" : "unit.liters");

    public string FuelPerLapUnit => Loc.T(IsImperial ? "unit.galPerLap" : "unit.lPerLap");

    public string WearUnit => Loc.T(IsImperial ? "unit.inch" : "unit.mm");

    public string PressureUnit => Loc.T(IsImperial ? "unit.psi" : "unit.bar");

    public string WindUnit => Loc.T(IsImperial ? "unit.mph" : "unit.ms");

    /// <summary>XAML binding helper (path must match property names exactly).</summary>
    public string this[string key] => key switch
    {
        nameof(SpeedUnit) => SpeedUnit,
        nameof(TempUnit) => TempUnit,
        nameof(FuelUnitShort) => FuelUnitShort,
        nameof(FuelUnitWord) => FuelUnitWord,
        nameof(FuelPerLapUnit) => FuelPerLapUnit,
        nameof(WearUnit) => WearUnit,
        nameof(PressureUnit) => PressureUnit,
        nameof(WindUnit) => WindUnit,
        _ => Loc.T(key),
    };

    private void Apply(string normalized, bool persist)
    {
        // The state changes before any notification, so listeners read the new system.
        _currentSystem = normalized;
        // Saving is skipped when the value came from the store itself, as in AttachStore.
        if (persist)
        {
            (_store ?? new AppSettingsStore()).SaveUiUnits(normalized);
        }

        RaiseDisplayChanged();
        UnitsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseDisplayChanged()
    {
        // A null property name tells WPF bindings that every property changed; the "Item[]" event
        // targets the indexer path used by bindings such as [SpeedUnit].
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
