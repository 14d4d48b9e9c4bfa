/*
 * Turns one telemetry frame into titled groups of label/value rows for a lap cursor readout. Fill
 * runs six section builders in a fixed order. Each builder checks every channel against the
 * availability mask through Has, formats the frame's value with Level, Percent, Scalar, OnOff or a
 * unit formatter, and returns its rows. Add drops any section that produced no rows, so the
 * collection only gains groups with content. Per-wheel channels go through Wheels, which labels
 * each value with a corner code.
 */
using System.Collections.ObjectModel;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.Components;

/// <summary>
/// Groups one frame's channels into cursor rows.
/// </summary>
internal static class LapCursorFormatter
{
    /// <summary>
    /// Corner codes in the order Wheels reads per-wheel arrays: index 0 is FL and index 3 is RR.
    /// </summary>
    private static readonly string[] Corners = ["FL", "FR", "RL", "RR"];

    /// <summary>
    /// Appends groups without clearing the collection, so any existing items stay and a second call
    /// adds the sections again. Sections always come in the order electronics, energy, engine,
    /// tyres, brakes, chassis. A null mask means no channel mask is known, and Has then decides
    /// from legacyPlayer alone.
    /// </summary>
    public static void Fill(
        ObservableCollection<LapCursorGroup> groups,
        TelemetryFrameSlim frame,
        long? mask,
        bool legacyPlayer,
        bool pressureKpa)
    {
        Add(groups, Loc.T("telemetry.cursor.electronics"),
            Electronics(frame, mask, legacyPlayer));
        Add(groups, Loc.T("telemetry.cursor.energy"),
            Energy(frame, mask, legacyPlayer));
        Add(groups, Loc.T("telemetry.cursor.engine"),
            Engine(frame, mask, legacyPlayer));
        Add(groups, Loc.T("telemetry.cursor.tyres"),
            Tyres(frame, mask, legacyPlayer, pressureKpa));
        Add(groups, Loc.T("telemetry.cursor.brakes"),
            Brakes(frame, mask, legacyPlayer));
        Add(groups, Loc.T("telemetry.cursor.chassis"),
            Chassis(frame, mask, legacyPlayer));
    }

    /// <summary>
    /// Skips empty sections, so no heading is shown without rows under it.
    /// </summary>
    private static void Add(ObservableCollection<LapCursorGroup> groups,
        string title, List<LapCursorRow> rows)
    {
        if (rows.Count == 0) return;
        var g = new LapCursorGroup(title);
        foreach (var r in rows) g.Rows.Add(r);
        groups.Add(g);
    }

    /// <summary>
    /// With a mask, a channel is present when its bit is set: a mask of 0b101 contains bits 1 and 4
    /// but not 2. Without a mask, only a legacy player gets channels, and then only tyre core, tyre
    /// pressure, brake temperature and suspension; every other channel is treated as absent.
    /// </summary>
    private static bool Has(long? mask, bool legacyPlayer, LapChannelMask bit)
    {
        if (mask == null)
        {
            return legacyPlayer && bit is
                LapChannelMask.TyreCore or LapChannelMask.TyrePressure or
                LapChannelMask.BrakeTemp or LapChannelMask.Suspension;
        }
        return (mask.Value & (long)bit) != 0;
    }

    private static List<LapCursorRow> Electronics(TelemetryFrameSlim frame,
        long? mask, bool legacy)
    {
        var rows = new List<LapCursorRow>();
        if (Has(mask, legacy, LapChannelMask.Tc))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.tc"), Level(frame.Tc, frame.TcMax)));
        if (Has(mask, legacy, LapChannelMask.TcSlip))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.tcSlip"), Level(frame.TcSlip, frame.TcSlipMax)));
        if (Has(mask, legacy, LapChannelMask.TcCut))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.tcCut"), Level(frame.TcCut, frame.TcCutMax)));
        if (Has(mask, legacy, LapChannelMask.TcActive))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.tcActive"), OnOff(frame.TcActive)));
        if (Has(mask, legacy, LapChannelMask.Abs))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.abs"), Level(frame.Abs, frame.AbsMax)));
        if (Has(mask, legacy, LapChannelMask.AbsActive))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.absActive"), OnOff(frame.AbsActive)));
        // The rear label is chosen when the BrakeBiasRear bit is also present, otherwise the front
        // label; the same BrakeBias value is shown either way, formatted by Percent.
        if (Has(mask, legacy, LapChannelMask.BrakeBias))
        {
            var biasLabel = Has(mask, legacy, LapChannelMask.BrakeBiasRear)
                ? Loc.T("telemetry.cursor.biasRear")
                : Loc.T("telemetry.cursor.biasFront");
            rows.Add(new LapCursorRow(biasLabel, Percent(frame.BrakeBias)));
        }
        // Migration and engine brake pass a max of 0, so Level shows only the current step with no
        // peak.
        if (Has(mask, legacy, LapChannelMask.Migration))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.migration"), Level(frame.BrakeMigration, 0)));
        // DRS is stored as a float; values above 0.5 read as open.
        if (Has(mask, legacy, LapChannelMask.Drs))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.drs"),
                frame.Drs > 0.5f ? Loc.T("telemetry.cursor.open") : Loc.T("telemetry.cursor.closed")));
        if (Has(mask, legacy, LapChannelMask.EngineBrake))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.engineBrake"), Level(frame.EngineBrake, 0)));
        if (Has(mask, legacy, LapChannelMask.MotorMap))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.motorMap"), Level(frame.MotorMap, frame.MotorMapMax)));
        if (Has(mask, legacy, LapChannelMask.FrontArb))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.arbFront"), Level(frame.FrontArb, frame.FrontArbMax)));
        if (Has(mask, legacy, LapChannelMask.RearArb))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.arbRear"), Level(frame.RearArb, frame.RearArbMax)));
        if (Has(mask, legacy, LapChannelMask.PitLimiter))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.pitLimiter"), OnOff(frame.PitLimiterOn)));
        return rows;
    }

    /// <summary>
    /// VirtualEnergy is printed as a plain number with one decimal, while the charge, input,
    /// battery and lift-coast rows go through Scalar and may become percentages.
    /// </summary>
    private static List<LapCursorRow> Energy(TelemetryFrameSlim frame,
        long? mask, bool legacy)
    {
        var rows = new List<LapCursorRow>();
        if (Has(mask, legacy, LapChannelMask.KersCharge))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.kersCharge"), Scalar(frame.KersCharge)));
        if (Has(mask, legacy, LapChannelMask.KersInput))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.kersInput"), Scalar(frame.KersInput)));
        if (Has(mask, legacy, LapChannelMask.VirtualEnergy))
            rows.Add(new LapCursorRow(Loc.T("telemetry.virtualEnergy"), frame.VirtualEnergy.ToString("0.0")));
        if (Has(mask, legacy, LapChannelMask.StateOfCharge))
            rows.Add(new LapCursorRow(Loc.T("telemetry.stateOfCharge"), Scalar(frame.StateOfCharge)));
        if (Has(mask, legacy, LapChannelMask.BatteryFraction))
            rows.Add(new LapCursorRow(Loc.T("telemetry.batteryFraction"), Scalar(frame.BatteryFraction)));
        if (Has(mask, legacy, LapChannelMask.Regen))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.regen"), $"{frame.RegenKw:0.0} kW"));
        if (Has(mask, legacy, LapChannelMask.ErsMode))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.ersMode"), frame.ErsMode.ToString()));
        if (Has(mask, legacy, LapChannelMask.LiftCoast))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.liftCoast"), Scalar(frame.LiftCoast)));
        return rows;
    }

    private static List<LapCursorRow> Engine(TelemetryFrameSlim frame,
        long? mask, bool legacy)
    {
        var rows = new List<LapCursorRow>();
        if (Has(mask, legacy, LapChannelMask.Turbo))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.turbo"), frame.TurboBoost.ToString("0.00")));
        if (Has(mask, legacy, LapChannelMask.Fuel))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.fuel"),
                UnitDisplay.Instance.FormatFuel(frame.FuelLiters, "F2")));
        if (Has(mask, legacy, LapChannelMask.Water))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.water"),
                UnitDisplay.Instance.FormatTemp(frame.WaterTemp)));
        if (Has(mask, legacy, LapChannelMask.Oil))
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.oil"),
                UnitDisplay.Instance.FormatTemp(frame.OilTemp)));
        return rows;
    }

    private static List<LapCursorRow> Tyres(TelemetryFrameSlim frame,
        long? mask, bool legacy, bool pressureKpa)
    {
        var rows = new List<LapCursorRow>();
        // When pressureKpa is true, pressures are formatted by LmuPressure.Format, otherwise by
        // UnitDisplay's pressure formatter. Each Wheels call adds up to four rows, so one tyre
        // channel becomes FL, FR, RL and RR lines.
        Wheels(rows, mask, legacy, LapChannelMask.TyrePressure,
            Loc.T("telemetry.cursor.pressure"), frame.TyrePressures,
            pressureKpa
                ? LmuPressure.Format
                : UnitDisplay.Instance.FormatPressure);
        Wheels(rows, mask, legacy, LapChannelMask.TyreCore,
            Loc.T("telemetry.cursor.temp"), frame.TyreTemps, UnitDisplay.Instance.FormatTemp);
        Wheels(rows, mask, legacy, LapChannelMask.TyreInner,
            Loc.T("telemetry.cursor.inner"), frame.TyreTempInner, UnitDisplay.Instance.FormatTemp);
        Wheels(rows, mask, legacy, LapChannelMask.TyreMiddle,
            Loc.T("telemetry.cursor.middle"), frame.TyreTempMiddle, UnitDisplay.Instance.FormatTemp);
        Wheels(rows, mask, legacy, LapChannelMask.TyreOuter,
            Loc.T("telemetry.cursor.outer"), frame.TyreTempOuter, UnitDisplay.Instance.FormatTemp);
        Wheels(rows, mask, legacy, LapChannelMask.TyreCarcass,
            Loc.T("telemetry.cursor.carcass"), frame.TyreCarcass, UnitDisplay.Instance.FormatTemp);
        Wheels(rows, mask, legacy, LapChannelMask.TyreWear,
            Loc.T("telemetry.cursor.wear"), frame.TyreWear, UnitDisplay.Instance.FormatWear);
        return rows;
    }

    private static List<LapCursorRow> Brakes(TelemetryFrameSlim frame,
        long? mask, bool legacy)
    {
        var rows = new List<LapCursorRow>();
        Wheels(rows, mask, legacy, LapChannelMask.BrakeTemp,
            Loc.T("telemetry.cursor.brakeTemp"), frame.BrakeTemp, UnitDisplay.Instance.FormatTemp);
        return rows;
    }

    private static List<LapCursorRow> Chassis(TelemetryFrameSlim frame,
        long? mask, bool legacy)
    {
        var rows = new List<LapCursorRow>();
        // Suspension travel is printed as a plain number with three decimals and no unit
        // conversion.
        Wheels(rows, mask, legacy, LapChannelMask.Suspension,
            Loc.T("telemetry.cursor.suspension"), frame.SuspensionTravel, v => v.ToString("0.000"));
        // One bit controls both ride height rows, so front and rear always appear together.
        if (Has(mask, legacy, LapChannelMask.RideHeight))
        {
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.rideFront"), frame.RideHeightFront.ToString("0.000")));
            rows.Add(new LapCursorRow(Loc.T("telemetry.cursor.rideRear"), frame.RideHeightRear.ToString("0.000")));
        }
        return rows;
    }

    /// <summary>
    /// Returns without adding rows when the channel is absent or the frame has no array for it.
    /// Each row is labelled with the given label followed by a space and the corner code.
    /// </summary>
    private static void Wheels(List<LapCursorRow> rows, long? mask, bool legacy,
        LapChannelMask bit, string label, float[]? values, Func<float, string> format)
    {
        if (!Has(mask, legacy, bit) || values == null) return;
        // Stops at whichever is shorter: a two-element array yields only FL and FR, and entries
        // past the fourth are ignored.
        for (var c = 0; c < Corners.Length && c < values.Length; c++)
            rows.Add(new LapCursorRow($"{label} {Corners[c]}", format(values[c])));
    }

    /// <summary>
    /// Values within 0.05 of a whole number print as integers, others with one decimal: 2.97 gives
    /// 3, and 2.4 gives 2.4. A max at or below 0.01 means no known maximum, so only the current
    /// value is returned; otherwise Level(2.97, 8) yields "3 / 8".
    /// </summary>
    private static string Level(float value, float max)
    {
        var now = Math.Abs(value - Math.Round(value)) < 0.05 ? ((int)Math.Round(value)).ToString() : value.ToString("0.0");
        if (max <= 0.01f) return now;
        var peak = Math.Abs(max - Math.Round(max)) < 0.05 ? ((int)Math.Round(max)).ToString() : max.ToString("0.0");
        return $"{now} / {peak}";
    }

    /// <summary>
    /// Magnitudes up to 1.5 are taken as fractions and scaled by 100, and larger values as already
    /// in percent: 0.56 gives 56.0%, 1.2 gives 120.0%, and 57 gives 57.0%.
    /// </summary>
    private static string Percent(float value)
    {
        var v = Math.Abs(value) <= 1.5 ? value * 100d : value;
        return $"{v:0.0}%";
    }

    /// <summary>
    /// Uses the same 1.5 threshold as Percent, but fractions print with no decimals, and larger
    /// values print as plain numbers without a percent sign: 0.56 gives 56%, and 2.3 gives 2.3.
    /// </summary>
    private static string Scalar(float value) =>
        Math.Abs(value) <= 1.5f ? $"{value * 100d:0}%" : value.ToString("0.0");

    private static string OnOff(bool on) => on ? Loc.T("telemetry.cursor.on") : Loc.T("telemetry.cursor.off");
}
