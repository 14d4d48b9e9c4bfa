/*
 * Holds plain data carriers for simulator telemetry samples, field cars, scoring rows, rival trace
 * points and rival laps, plus helpers that turn rival traces into chart frames. LmuRivalTrace.Map
 * is the main path. It scans a rival trace once to learn whether gear and energy data are present,
 * and asks LmuRivalThrottleScale for one throttle ceiling for the whole trace. It then builds a
 * TelemetryFrameSlim per point and returns the frames with a channel mask in LmuRivalFrames.
 * LmuPressure converts tyre pressures between bar and kPa, including an in-place repair of arrays
 * whose values look like kPa.
 */
using System;
using System.Collections.Generic;

namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Flat bag of settable values with no logic or validation; every property keeps whatever is
/// assigned and defaults to zero or false.
/// </summary>
public sealed class LmuPlayerSample
{
    public float SpeedKmh { get; set; }
    public float Rpm { get; set; }
    public int Gear { get; set; }
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public float Clutch { get; set; }
    public float Steering { get; set; }
    public float FuelLiters { get; set; }
    public float VirtualEnergy { get; set; }
    public float StateOfCharge { get; set; }
    public float BatteryChargeFraction { get; set; }
    public float RegenKw { get; set; }
    public float WaterTempC { get; set; }
    public float OilTempC { get; set; }
    public float EngineTorque { get; set; }
    public float ClutchRpm { get; set; }
    public float TurboBoost { get; set; }
    public float RearBrakeBias { get; set; }
    public float FrontRideHeight { get; set; }
    public float RearRideHeight { get; set; }
    public float Drag { get; set; }
    public float FrontDownforce { get; set; }
    public float RearDownforce { get; set; }
    public float DeltaBest { get; set; }
    public byte ElectricMotorState { get; set; }
    public float ElectricTorque { get; set; }
    public float ElectricRpm { get; set; }
    public float ElectricMotorTempC { get; set; }
    public float ElectricWaterTempC { get; set; }

    public byte Tc { get; set; }
    public byte TcMax { get; set; }
    public byte TcSlip { get; set; }
    public byte TcSlipMax { get; set; }
    public byte TcCut { get; set; }
    public byte TcCutMax { get; set; }
    public byte Abs { get; set; }
    public byte AbsMax { get; set; }
    public byte MotorMap { get; set; }
    public byte MotorMapMax { get; set; }
    public byte Migration { get; set; }
    public byte MigrationMax { get; set; }
    public byte FrontAntiSway { get; set; }
    public byte FrontAntiSwayMax { get; set; }
    public byte RearAntiSway { get; set; }
    public byte RearAntiSwayMax { get; set; }
    public byte LiftAndCoast { get; set; }
    public byte TrackLimitsSteps { get; set; }
    public byte Wiper { get; set; }
    public bool LapInvalidated { get; set; }

    public float TyreLeftC0 { get; set; }
    public float TyreCenterC0 { get; set; }
    public float TyreRightC0 { get; set; }
    public float TyreLeftC1 { get; set; }
    public float TyreCenterC1 { get; set; }
    public float TyreRightC1 { get; set; }
    public float TyreLeftC2 { get; set; }
    public float TyreCenterC2 { get; set; }
    public float TyreRightC2 { get; set; }
    public float TyreLeftC3 { get; set; }
    public float TyreCenterC3 { get; set; }
    public float TyreRightC3 { get; set; }
    public float CarcassC0 { get; set; }
    public float CarcassC1 { get; set; }
    public float CarcassC2 { get; set; }
    public float CarcassC3 { get; set; }
    public float OptimalC0 { get; set; }
    public float OptimalC1 { get; set; }
    public float OptimalC2 { get; set; }
    public float OptimalC3 { get; set; }
    public float Pressure0 { get; set; }
    public float Pressure1 { get; set; }
    public float Pressure2 { get; set; }
    public float Pressure3 { get; set; }
    public float Wear0 { get; set; }
    public float Wear1 { get; set; }
    public float Wear2 { get; set; }
    public float Wear3 { get; set; }
    public float BrakeTemp0 { get; set; }
    public float BrakeTemp1 { get; set; }
    public float BrakeTemp2 { get; set; }
    public float BrakeTemp3 { get; set; }
    public byte Compound0 { get; set; }
    public byte Compound1 { get; set; }
    public byte Compound2 { get; set; }
    public byte Compound3 { get; set; }
    public float LateralForce0 { get; set; }
    public float LateralForce1 { get; set; }
    public float LateralForce2 { get; set; }
    public float LateralForce3 { get; set; }
    public byte Dent0 { get; set; }
    public byte Dent1 { get; set; }
    public byte Dent2 { get; set; }
    public byte Dent3 { get; set; }
    public byte Dent4 { get; set; }
    public byte Dent5 { get; set; }
    public byte Dent6 { get; set; }
    public byte Dent7 { get; set; }
}

/// <summary>
/// Per-car snapshot; the three string properties start as empty strings rather than null, so
/// readers need no null checks unless null is assigned later.
/// </summary>
public sealed class LmuFieldCar
{
    public int Slot { get; set; }
    public int Id { get; set; }
    public bool IsPlayer { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Car { get; set; } = string.Empty;
    public string VehFilename { get; set; } = string.Empty;
    public int Place { get; set; }
    public int LapsCompleted { get; set; }
    public int LastLapTimeMs { get; set; }
    public int BestLapTimeMs { get; set; }
    public int S1Ms { get; set; }
    public int S2Ms { get; set; }
    public int S3Ms { get; set; }
    public int LastS1Ms { get; set; }
    public int LastS2Ms { get; set; }
    public float LapDistanceMeters { get; set; }
    public float SpeedKmh { get; set; }
    public int CurrentLapTimeMs { get; set; }
    public int Gear { get; set; }
    public bool HasGear { get; set; }
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public float Clutch { get; set; }
    public float Steering { get; set; }
    public float VirtualEnergy { get; set; }
    public bool LapInvalidated { get; set; }
    public byte CountLapFlag { get; set; }
}

public sealed class LmuScoringRow
{
    public long TimestampUtcTicks { get; set; }
    public byte GamePhase { get; set; }
    public sbyte YellowFlagState { get; set; }
    public int Session { get; set; }
    public int NumVehicles { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Car { get; set; } = string.Empty;
    public string VehFilename { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public int Id { get; set; }
    public int Place { get; set; }
    public int LapsCompleted { get; set; }
    public sbyte Sector { get; set; }
    public sbyte FinishStatus { get; set; }
    public int LastLapTimeMs { get; set; }
    public int BestLapTimeMs { get; set; }
    public int LastS1Ms { get; set; }
    public int LastS2CumulativeMs { get; set; }
    public float LapDistanceMeters { get; set; }
    public float SpeedKmh { get; set; }
    public bool InPits { get; set; }
    public bool UnderYellow { get; set; }
    public byte CountLapFlag { get; set; }
    public short AttackMode { get; set; }
    public byte FuelFractionByte { get; set; }
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }
}

public sealed class LmuRivalTracePoint
{
    public float DistanceMeters { get; set; }
    public float SpeedKmh { get; set; }
    public int CurrentLapTimeMs { get; set; }
    public int Gear { get; set; }
    public bool HasGear { get; set; }
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public float Clutch { get; set; }
    public float Steering { get; set; }
    public float VirtualEnergy { get; set; }
}

public static class LmuRivalTrace
{
    /// <summary>
    /// Threshold below which a virtual energy value counts as absent; a trace whose every value
    /// lies within ±0.0001 of zero is treated as having no energy channel.
    /// </summary>
    public const float VirtualEnergyEpsilon = 0.0001f;

    /// <summary>
    /// Makes two passes over the points. The first sets hasGear if any point reports a gear, and
    /// hasEnergy if any energy magnitude exceeds the epsilon. The second builds the frames. When a
    /// flag is false, that channel is written as zero on every frame. isValid is copied onto every
    /// frame, and frames keep the input order.
    /// </summary>
    public static LmuRivalFrames Map(IReadOnlyList<LmuRivalTracePoint> points, bool isValid)
    {
        bool hasGear = false;
        bool hasEnergy = false;
        for (int i = 0; i < points.Count; i++)
        {
            if (points[i].HasGear) hasGear = true;
            if (Math.Abs(points[i].VirtualEnergy) > VirtualEnergyEpsilon) hasEnergy = true;
        }

        // The ceiling is computed once from the whole trace, so every frame is divided by the same
        // value; a ceiling of 1 means no rescaling.
        float ceiling = LmuRivalThrottleScale.Ceiling(points);
        var frames = new List<TelemetryFrameSlim>(points.Count);
        foreach (var p in points)
        {
            frames.Add(new TelemetryFrameSlim
            {
                DistanceMeters = p.DistanceMeters,
                SpeedKmh = p.SpeedKmh,
                Throttle = LmuRivalThrottleScale.Apply(p.Throttle, ceiling),
                Brake = p.Brake,
                Clutch = p.Clutch,
                SteeringAngle = p.Steering,
                CurrentLapTimeMs = p.CurrentLapTimeMs,
                Gear = hasGear ? p.Gear : 0,
                VirtualEnergy = hasEnergy ? p.VirtualEnergy : 0f,
                IsValid = isValid
            });
        }

        // The mask carries a fixed channel value only when energy data was found; with no energy
        // it is zero.
        long mask = hasEnergy ? 524288L : 0L;
        return new LmuRivalFrames(frames, hasGear, mask);
    }
}

/// <summary>
/// Immutable wrapper for Map's result; the frame list is stored as the same reference that was
/// passed in, so later changes to that list show through Frames.
/// </summary>
public readonly struct LmuRivalFrames
{
    public LmuRivalFrames(List<TelemetryFrameSlim> frames, bool hasGear, long channelMask)
    {
        Frames = frames;
        HasGear = hasGear;
        ChannelMask = channelMask;
    }

    public List<TelemetryFrameSlim> Frames { get; }

    public bool HasGear { get; }

    public long ChannelMask { get; }
}

    public static class LmuPressure
    {
        public const float KpaPerBar = 100f;
        private const float StoredAsKpaAbove = 10f;

        /// <summary>
        /// Takes a value in bar and prints it as kPa with two decimals in the current culture, e.g.
        /// 1.85 bar gives "185.00 kPa".
        /// </summary>
        public static string Format(float bar) =>
            $"{bar * KpaPerBar:F2} kPa";

    /// <summary>
    /// Zero, negative and NaN inputs all map to 0; otherwise divides by 100, e.g. 185 kPa gives
    /// 1.85 bar.
    /// </summary>
    public static float FromKpa(double kPa)
    {
        if (kPa <= 0 || double.IsNaN(kPa))
        {
            return 0f;
        }

        return (float)(kPa / KpaPerBar);
    }

    /// <summary>
    /// Converts in place, element by element. Any value above 10 is taken as kPa and divided by
    /// 100, so 180 becomes 1.8, while values at or below 10 stay as they are, so 1.9 stays 1.9. A
    /// null array is ignored. Because the test is per element, a mixed array is normalised entry by
    /// entry.
    /// </summary>
    public static void ToBarIfStoredAsKpa(float[]? pressures)
    {
        if (pressures is null)
        {
            return;
        }

        for (int i = 0; i < pressures.Length; i++)
        {
            if (pressures[i] > StoredAsKpaAbove)
            {
                pressures[i] /= KpaPerBar;
            }
        }
    }
}

public sealed class LmuRivalLap
{
    public int LapNumber { get; set; }
    public int LapTimeMs { get; set; }
    public int S1Ms { get; set; }
    public int S2Ms { get; set; }
    public int S3Ms { get; set; }
    public bool IsValid { get; set; }
    public float VirtualEnergyAtStart { get; set; }
    public float VirtualEnergyConsumed { get; set; }
    public float VirtualEnergyRemaining { get; set; }
}

public static class LmuRivalThrottleScale
{
    // Rescale rival throttle so the plateau peak normalises to 1.0;
    // rescaling only fires when the cluster sits in the [0.8 .. <0.995] band.
    public const bool Enabled = true;

    private const float MinPlateau = 0.8f;
    private const float AlreadyFull = 0.995f;
    /// <summary>
    /// Width of the plateau window below the ceiling: with a ceiling of 0.9, samples from 0.888
    /// upward count toward the plateau.
    /// </summary>
    private const float Band = 0.012f;
    /// <summary>
    /// Minimum count used in three checks in Ceiling: total points, positive throttle samples, and
    /// samples inside the plateau window.
    /// </summary>
    private const int MinSamples = 10;

    /// <summary>
    /// Returns 1 (no rescale) unless the trace has a clear throttle plateau below full. It keeps
    /// only positive, non-NaN throttles, sorts them, and takes the 98th-percentile value by
    /// truncated index: with 200 samples the index is 199 × 0.98 = 195.02, so values[195]. That
    /// value must lie in [0.8, 0.995), and at least 10 sorted samples must sit within Band of it.
    /// </summary>
    public static float Ceiling(IReadOnlyList<LmuRivalTracePoint> points)
    {
        if (points.Count < MinSamples)
        {
            return 1f;
        }

        // Sized to all points, but only the first n slots are filled; sorting and indexing are
        // limited to that prefix.
        float[] values = new float[points.Count];
        int n = 0;
        for (int i = 0; i < points.Count; i++)
        {
            float t = points[i].Throttle;
            if (!float.IsNaN(t) && t > 0f)
            {
                values[n++] = t;
            }
        }

        if (n < MinSamples)
        {
            return 1f;
        }

        Array.Sort(values, 0, n);

        int p98Index = (int)((n - 1) * 0.98f);
        float ceiling = values[p98Index];

        if (ceiling < MinPlateau || ceiling >= AlreadyFull)
        {
            return 1f;
        }

        int count = 0;
        float floor = ceiling - Band;
        // Walks down from the largest value; because the prefix is sorted ascending, the loop
        // stops at the first value below the floor, and samples above the ceiling are counted too.
        for (int i = n - 1; i >= 0 && values[i] >= floor; i--)
        {
            count++;
        }

        if (count < MinSamples)
        {
            return 1f;
        }

        return ceiling;
    }

    /// <summary>
    /// Divides by the ceiling and clamps at 1, e.g. with ceiling 0.9 a throttle of 0.45 gives 0.5
    /// and 0.95 gives 1. A ceiling of 1 is at or above 0.995, so throttles pass through unchanged;
    /// zero, negative and NaN throttles also pass through.
    /// </summary>
    public static float Apply(float throttle, float ceiling)
    {
        if (ceiling >= AlreadyFull || throttle <= 0f || float.IsNaN(throttle))
        {
            return throttle;
        }

        float scaled = throttle / ceiling;
        return scaled > 1f ? 1f : scaled;
    }
}
