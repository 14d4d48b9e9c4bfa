/*
 * Builds display rows for one recorded lap. SectorBreakdownRow is an immutable sector summary with
 * a frozen brush, made in a single FromLap call, while LapDisplayModel formats its LapDto fields
 * anew on every property read. LapDisplayAvailability flags decide which telemetry columns show
 * values and which show "—"; when sample observations are required and no flags are given, every
 * flag-gated column is blank. Because unit-dependent text is recomputed on read, a caller that
 * changes display units calls RefreshUnits so bound views re-read those properties. The best-lap
 * and best-sector flags come from the caller and are not computed here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.ViewModels
{
    public sealed class SectorBreakdownRow
    {
        private SectorBreakdownRow(
            string label,
            System.Windows.Media.SolidColorBrush colorBrush,
            string s1,
            string s2,
            string s3,
            string total,
            int sectorCount)
        {
            Label = label;
            ColorBrush = colorBrush;
            S1 = s1;
            S2 = s2;
            S3 = s3;
            Total = total;
            ShowS1 = sectorCount >= 1;
            ShowS2 = sectorCount >= 2;
            ShowS3 = sectorCount >= 3;
        }

        public string Label { get; }
        public System.Windows.Media.SolidColorBrush ColorBrush { get; }
        public string S1 { get; }
        public string S2 { get; }
        public string S3 { get; }
        public string Total { get; }
        public bool ShowS1 { get; }
        public bool ShowS2 { get; }
        public bool ShowS3 { get; }

        /// <summary>
        /// colorHex goes through ColorConverter, so a string it cannot parse throws. Freezing makes
        /// the brush unmodifiable and usable from other threads. sectorCount is clamped to 1–3,
        /// e.g. 0 shows only S1 and 5 shows all three columns.
        /// </summary>
        public static SectorBreakdownRow FromLap(string label, string colorHex, LapDto lap, int sectorCount)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex));
            brush.Freeze();
            return new SectorBreakdownRow(
                label, brush,
                FormatSector(lap.S1Ms), FormatSector(lap.S2Ms), FormatSector(lap.S3Ms), FormatSector(lap.LapTimeMs),
                Math.Clamp(sectorCount, 1, 3));
        }

        /// <summary>
        /// Drops the minutes part under one minute, e.g. 27345 ms gives "27.345" and 83456 ms gives
        /// "1:23.456". Zero or less gives "—". Total uses the same format for the whole lap time.
        /// </summary>
        private static string FormatSector(int ms)
        {
            if (ms <= 0) return "—";
            var ts = TimeSpan.FromMilliseconds(ms);
            return ts.TotalMinutes >= 1
                ? $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}.{ts.Milliseconds:D3}"
                : $"{ts.Seconds}.{ts.Milliseconds:D3}";
        }
    }

    public class LapDisplayModel : INotifyPropertyChanged
    {
        private const string UnavailableValue = "—";
        /// <summary>
        /// Fallback compound shown when the lap itself has none. A null argument is stored as
        /// empty, so it falls through to "—".
        /// </summary>
        private readonly string _sessionCompound;
        private readonly LapDisplayAvailability _availability;
        /// <summary>
        /// True when the lap's figures come from native sample observations. This changes how the
        /// top speed is picked in ResolveTopSpeed.
        /// </summary>
        private readonly bool _nativeObservations;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int SequenceNumber { get; }
        public int StintNumber { get; }
        /// <summary>
        /// Uses the sim's own lap number when it is positive; otherwise falls back to the row's
        /// sequence number.
        /// </summary>
        public int SimLapNumber => Lap.LapNumber > 0 ? Lap.LapNumber : SequenceNumber;
        public int Number => SequenceNumber;
        public int BestLapTimeMs { get; }

        public string ToolTipInfo => Loc.T("diary.lapTooltip", SequenceNumber, StintNumber, SimLapNumber);

        public string CompareLabel => $"L{Number}  {Time}";

        public string Time => FormatTime(Lap.LapTimeMs);
        public string S1 => FormatTime(Lap.S1Ms);
        public string S2 => FormatTime(Lap.S2Ms);
        public string S3 => FormatTime(Lap.S3Ms);

        public string FuelConsumed => UnitDisplay.Instance.FormatFuel(Lap.FuelConsumed, "F2");
        public string RemainingFuel => UnitDisplay.Instance.FormatFuel(Lap.RemainingFuel, "F2");
        public string FuelAtStart => UnitDisplay.Instance.FormatFuel(Lap.FuelAtStart, "F2");

        public string EnergyAtStart => ElectricEnergy.FormatPct(Lap.EnergyAtStart);
        public string EnergyRemaining => ElectricEnergy.FormatPct(Lap.EnergyRemaining);
        public string EnergyDelta => ElectricEnergy.FormatDelta(Lap.EnergyDelta);
        public string AvgEnergyDeploy => ElectricEnergy.FormatPct(Lap.AvgEnergyDeploy);
        public string EnergyRange =>
            ElectricEnergy.FormatPct(Lap.MinEnergy) + " – " + ElectricEnergy.FormatPct(Lap.MaxEnergy);

        // PHEV / LMU Virtual Energy ("—" when no data is present)
        public string VirtualEnergyAtStart => FormatLmuNumber(Lap.VirtualEnergyAtStart);
        public string VirtualEnergyConsumed => FormatLmuNumber(Lap.VirtualEnergyConsumed);
        public string VirtualEnergyRemaining => FormatLmuNumber(Lap.VirtualEnergyRemaining);
        public string StateOfChargeAtStart => FormatLmuNumber(Lap.StateOfChargeAtStart);
        public string StateOfChargeDelta => FormatLmuNumber(Lap.StateOfChargeDelta);
        public string StateOfChargeRemaining => FormatLmuNumber(Lap.StateOfChargeRemaining);
        public string BatteryFractionAtStart => FormatLmuNumber(Lap.BatteryFractionAtStart);
        public string BatteryFractionConsumed => FormatLmuNumber(Lap.BatteryFractionConsumed);
        public string BatteryFractionRemaining => FormatLmuNumber(Lap.BatteryFractionRemaining);

        /// <summary>
        /// Null means no data. "0.###" keeps up to three decimals and no trailing zeros, e.g. 12.5
        /// gives "12.5" and 0.12345 gives "0.123".
        /// </summary>
        private static string FormatLmuNumber(float? value) => value.HasValue ? value.Value.ToString("0.###") : "—";

        public string FLTemp => _availability.TyreTemps ? UnitDisplay.Instance.FormatTempRange(Lap.AvgTyreTempFL, Lap.MaxTyreTempFL) : UnavailableValue;
        public string FRTemp => _availability.TyreTemps ? UnitDisplay.Instance.FormatTempRange(Lap.AvgTyreTempFR, Lap.MaxTyreTempFR) : UnavailableValue;
        public string RLTemp => _availability.TyreTemps ? UnitDisplay.Instance.FormatTempRange(Lap.AvgTyreTempRL, Lap.MaxTyreTempRL) : UnavailableValue;
        public string RRTemp => _availability.TyreTemps ? UnitDisplay.Instance.FormatTempRange(Lap.AvgTyreTempRR, Lap.MaxTyreTempRR) : UnavailableValue;
        public string FLWear => UnitDisplay.Instance.FormatWear(Lap.TyreWearDeltaFL);
        public string FRWear => UnitDisplay.Instance.FormatWear(Lap.TyreWearDeltaFR);
        public string RLWear => UnitDisplay.Instance.FormatWear(Lap.TyreWearDeltaRL);
        public string RRWear => UnitDisplay.Instance.FormatWear(Lap.TyreWearDeltaRR);

        /// <summary>
        /// Lap compound first, then the session compound, then "—". Whitespace-only values count as
        /// missing at both levels.
        /// </summary>
        public string Compound => !string.IsNullOrWhiteSpace(Lap.TyreCompound)
            ? Lap.TyreCompound
            : !string.IsNullOrWhiteSpace(_sessionCompound)
                ? _sessionCompound
                : UnavailableValue;

        public string FLBrake => _availability.BrakeTemps ? UnitDisplay.Instance.FormatTemp(Lap.MaxBrakeTempFL) : UnavailableValue;
        public string FRBrake => _availability.BrakeTemps ? UnitDisplay.Instance.FormatTemp(Lap.MaxBrakeTempFR) : UnavailableValue;
        public string RLBrake => _availability.BrakeTemps ? UnitDisplay.Instance.FormatTemp(Lap.MaxBrakeTempRL) : UnavailableValue;
        public string RRBrake => _availability.BrakeTemps ? UnitDisplay.Instance.FormatTemp(Lap.MaxBrakeTempRR) : UnavailableValue;
        /// <summary>
        /// The pattern match unwraps the nullable top speed, so a null from ResolveTopSpeed shows
        /// "—".
        /// </summary>
        public string SpeedMax => TopSpeedKmh is { } topSpeedKmh
            ? UnitDisplay.Instance.FormatSpeed(topSpeedKmh)
            : UnavailableValue;

        public float? TopSpeedKmh => ResolveTopSpeed(Lap, _availability, _nativeObservations);

        /// <summary>
        /// Without native observations, the lap's MaxSpeedKmh is returned as is, even when it is
        /// zero. With them, the lap value is used only if it is finite and positive; otherwise the
        /// observed top speed from availability is used, and that may be null.
        /// </summary>
        internal static float? ResolveTopSpeed(
            LapDto lap,
            LapDisplayAvailability availability,
            bool nativeObservations)
        {
            if (!nativeObservations)
            {
                return lap.MaxSpeedKmh;
            }

            if (float.IsFinite(lap.MaxSpeedKmh) && lap.MaxSpeedKmh > 0f)
            {
                return lap.MaxSpeedKmh;
            }

            return availability.ObservedTopSpeedKmh;
        }

        public string GMax => _availability.LateralG ? $"{Lap.MaxGLateral:F2} G" : UnavailableValue;
        public string GBrakingMax => _availability.BrakingG ? $"{Lap.MaxGBraking:F2} G" : UnavailableValue;
        /// <summary>
        /// Throttle and brake averages are taken as fractions, e.g. 0.653 throttle shows as "T:
        /// 65%".
        /// </summary>
        public string AvgInputs => $"T: {Lap.AvgThrottle * 100:F0}% / B: {Lap.AvgBrake * 100:F0}%";

        public string TurboAtEnd
        {
            get
            {
                // A negative boost value means no reading. The conversion example: 150000 becomes
                // 1.5 bar, while 1.2 is passed through as 1.2.
                if (!_availability.Turbo) return UnavailableValue;
                var raw = Lap.TurboBoostAtEnd;
                if (raw < 0f) return UnavailableValue;

                // Values above 20 are treated as Pascals and converted to Bar;
                // smaller values are already in Bar.
                var bar = raw > 20.0f ? raw / 100000.0f : raw;
                return UnitDisplay.Instance.FormatPressure(bar);
            }
        }

        public string Damage
        {
            get
            {
                if (!_availability.Damage) return UnavailableValue;
                // Fewer than five damage entries, or none, counts as no damage. Entries 0–4 map in
                // order to the five labelled zones.
                if (Lap.DamageAtEnd is not { Length: >= 5 })
                    return Loc.T("diary.noDamage");
                return $"F: {Lap.DamageAtEnd[0]:F0}% / R: {Lap.DamageAtEnd[1]:F0}% / L: {Lap.DamageAtEnd[2]:F0}% / R: {Lap.DamageAtEnd[3]:F0}% / C: {Lap.DamageAtEnd[4]:F0}%";
            }
        }

        public string DeltaBest
        {
            get
            {
                // Needs both the lap time and the reference best; otherwise "--". Example: 84000
                // against 83456 gives "+0.544s". A faster lap keeps the minus sign from
                // formatting, e.g. "-0.200s".
                if (Lap.LapTimeMs <= 0 || BestLapTimeMs <= 0) return "--";
                var delta = Lap.LapTimeMs - BestLapTimeMs;
                if (delta == 0) return "+0.000s";
                return delta > 0 ? $"+{delta / 1000.0:F3}s" : $"{delta / 1000.0:F3}s";
            }
        }

        public bool IsBest { get; }
        public bool IsBestLapTime { get; }
        public bool IsBestS1 { get; }
        public bool IsBestS2 { get; }
        public bool IsBestS3 { get; }
        public bool IsBestSpeedMax { get; }
        public LapDto Lap { get; }
        public List<MiniSectorItem> MiniSectorsS1 { get; } = new();
        public List<MiniSectorItem> MiniSectorsS2 { get; } = new();
        public List<MiniSectorItem> MiniSectorsS3 { get; } = new();

        /// <summary>
        /// If no availability is passed, requireSampleObservations picks None, which blanks every
        /// flag-gated column, and false picks All. Every other value is stored as given and never
        /// changes afterwards.
        /// </summary>
        public LapDisplayModel(LapDto lap, bool isBest, int bestLapTimeMs = 0, int sequenceNumber = 1, int stintNumber = 1, bool isBestLapTime = false, bool isBestS1 = false, bool isBestS2 = false, bool isBestS3 = false, bool isBestSpeedMax = false, string? sessionCompound = null, bool requireSampleObservations = false, LapDisplayAvailability? availability = null)
        {
            Lap = lap;
            _nativeObservations = requireSampleObservations;
            _availability = availability ?? (requireSampleObservations
                ? LapDisplayAvailability.None
                : LapDisplayAvailability.All);
            _sessionCompound = sessionCompound ?? string.Empty;
            IsBest = isBest;
            BestLapTimeMs = bestLapTimeMs;
            SequenceNumber = sequenceNumber;
            StintNumber = stintNumber;
            IsBestLapTime = isBestLapTime;
            IsBestS1 = isBestS1;
            IsBestS2 = isBestS2;
            IsBestS3 = isBestS3;
            IsBestSpeedMax = isBestSpeedMax;
        }

        /// <summary>
        /// Raises change notifications only for the tooltip, damage, fuel, tyre temperature, wear,
        /// brake, top speed and turbo properties. Bindings to these then re-read the getters and
        /// pick up the current unit or language settings.
        /// </summary>
        public void RefreshUnits()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolTipInfo)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Damage)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FuelConsumed)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemainingFuel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FuelAtStart)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FLTemp)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FRTemp)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RLTemp)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RRTemp)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FLWear)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FRWear)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RLWear)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RRWear)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FLBrake)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FRBrake)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RLBrake)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RRBrake)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SpeedMax)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TurboAtEnd)));
        }

        /// <summary>
        /// Uses a dashed placeholder instead of "—" when there is no time. Example: 83456 ms gives
        /// "01:23.456".
        /// </summary>
        private static string FormatTime(int ms)
        {
            if (ms <= 0) return "--:--.---";
            var ts = TimeSpan.FromMilliseconds(ms);
            return $"{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
        }
    }
}
