/*
 * Builds the compact per-sample record that lap traces store, one instance per sample in
 * LapTraceFile.Frames. FromFullFrame copies a subset of a TelemetryFrame, giving every tyre array
 * a fresh backing array so later changes to the source frame do not reach the summary.
 * PublishedChannels is filled only for PISTAMotorsport frames. If the frame carries an Lmu player
 * slice, ApplyLmu then overwrites fuel, aids, hybrid, temperature, ride-height and most tyre
 * fields with that slice's values. The one-argument overload fixes distance at zero and also
 * clears bit 49 of the published mask.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Compact per-frame summary built from a <see cref="TelemetryFrame"/>.
/// </summary>
public class TelemetryFrameSlim
{
    // Streaming / capability
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? PublishedChannels { get; set; }

    // Position
    public float DistanceNorm { get; set; }
    /// <summary>
    /// Set only from the distanceMeters argument; the one-argument FromFullFrame always leaves it
    /// at 0.
    /// </summary>
    public float DistanceMeters { get; set; }

    // Driver inputs
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public float Clutch { get; set; }
    public float SteeringAngle { get; set; }

    // Motion
    public float SpeedKmh { get; set; }
    public float Rpm { get; set; }
    public int Gear { get; set; }

    // Acceleration
    public float AccGLateral { get; set; }
    public float AccGFrontal { get; set; }
    public float AccGVertical { get; set; }

    // World coordinates (track-map overlay)
    public float WorldX { get; set; }
    /// <summary>
    /// Only X and Z are kept, which is enough for a top-down track map.
    /// </summary>
    public float WorldZ { get; set; }

    // Tyre data
    public float[] TyreTemps { get; set; }
    public float[] TyrePressures { get; set; }
    public float[] SuspensionTravel { get; set; }
    public float[] BrakeTemp { get; set; }
    public float[] TyreWear { get; set; }
    public float[] TyreTempInner { get; set; }
    public float[] TyreTempMiddle { get; set; }
    public float[] TyreTempOuter { get; set; }
    /// <summary>
    /// TelemetryFrame has no carcass field, so this holds four zeros unless ApplyLmu fills it.
    /// </summary>
    public float[] TyreCarcass { get; set; }

    // Fuel + power
    public float FuelLiters { get; set; }
    public float TurboBoost { get; set; }
    public float BrakeBias { get; set; }
    public float Drs { get; set; }

    // Pit
    public bool PitLimiterOn { get; set; }

    // Driver aids
    public float Tc { get; set; }
    /// <summary>
    /// TcMax, TcSlipMax, TcCut, TcCutMax, AbsMax, BrakeMigration, MotorMapMax, the ARB maxima and
    /// LiftCoast are set only by ApplyLmu, so they stay 0 for frames without an Lmu player slice.
    /// </summary>
    public float TcMax { get; set; }
    public bool TcActive { get; set; }
    public float TcSlip { get; set; }
    public float TcSlipMax { get; set; }
    public float TcCut { get; set; }
    public float TcCutMax { get; set; }
    public float Abs { get; set; }
    public float AbsMax { get; set; }
    public bool AbsActive { get; set; }
    public float BrakeMigration { get; set; }
    /// <summary>
    /// Stored as float, although TelemetryFrame.MotorMap is int; ApplyLmu may replace it with the
    /// slice value.
    /// </summary>
    public float MotorMap { get; set; }
    public float MotorMapMax { get; set; }
    public float FrontArb { get; set; }
    public float FrontArbMax { get; set; }
    public float RearArb { get; set; }
    public float RearArbMax { get; set; }
    public float LiftCoast { get; set; }

    // Electric hybrid frontier
    public float KersCharge { get; set; }
    public float KersInput { get; set; }
    /// <summary>
    /// VirtualEnergy, StateOfCharge, BatteryFraction and RegenKw, like WaterTemp and OilTemp below,
    /// are filled only by ApplyLmu.
    /// </summary>
    public float VirtualEnergy { get; set; }
    public float StateOfCharge { get; set; }
    public float BatteryFraction { get; set; }
    public float RegenKw { get; set; }
    /// <summary>
    /// Copied from TelemetryFrame.ErsPowerLevel.
    /// </summary>
    public int ErsMode { get; set; }

    // Environment
    public float EngineBrake { get; set; }
    public float WaterTemp { get; set; }
    public float OilTemp { get; set; }
    /// <summary>
    /// Taken from RideHeight[0] and RideHeight[1] of the full frame, then overwritten by ApplyLmu
    /// when a player slice exists.
    /// </summary>
    public float RideHeightFront { get; set; }
    public float RideHeightRear { get; set; }

    // Lap validity
    public bool IsValid { get; set; }
    public int CurrentLapTimeMs { get; set; }

    // Wall-clock timestamp
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// A fresh instance starts with nine zeroed four-element arrays, so a new or deserialized
    /// summary whose JSON omits an array still has one.
    /// </summary>
    public TelemetryFrameSlim()
    {
        TyreTemps = new float[4];
        TyrePressures = new float[4];
        SuspensionTravel = new float[4];
        BrakeTemp = new float[4];
        TyreWear = new float[4];
        TyreTempInner = new float[4];
        TyreTempMiddle = new float[4];
        TyreTempOuter = new float[4];
        TyreCarcass = new float[4];
    }

    /// <summary>
    /// Stores the eight arrays as given, without copying; callers must pass arrays they own.
    /// TyreCarcass always starts as four zeros here.
    /// </summary>
    private TelemetryFrameSlim(
        float[] tyreTemps,
        float[] tyrePressures,
        float[] suspensionTravel,
        float[] brakeTemp,
        float[] tyreWear,
        float[] tyreTempInner,
        float[] tyreTempMiddle,
        float[] tyreTempOuter
    ) {
        TyreTemps = tyreTemps;
        TyrePressures = tyrePressures;
        SuspensionTravel = suspensionTravel;
        BrakeTemp = brakeTemp;
        TyreWear = tyreWear;
        TyreTempInner = tyreTempInner;
        TyreTempMiddle = tyreTempMiddle;
        TyreTempOuter = tyreTempOuter;
        TyreCarcass = new float[4];
    }

    /// <summary>
    /// Builds a summary with zero distance and channel bit 49 cleared from the published mask.
    /// </summary>
    public static TelemetryFrameSlim FromFullFrame(TelemetryFrame frame)
    {
        // Delegates with a distance of 0, so DistanceMeters is always 0 on this path.
        var slim = FromFullFrame(frame, 0f);
        // The pattern matches only a non-null mask, so non-PISTA frames keep a null
        // PublishedChannels.
        if (slim.PublishedChannels is { } mask)
        {
            // Clears only bit 49 and keeps all other bits, e.g. a mask of 562949953421315 (bits 0,
            // 1 and 49 set) becomes 3.
            slim.PublishedChannels = mask & ~(1L << 49);
        }

        return slim;
    }

    /// <summary>
    /// <paramref name="distanceMeters"/> is stored as <see cref="DistanceMeters"/> unchanged.
    /// </summary>
    public static TelemetryFrameSlim FromFullFrame(TelemetryFrame frame, float distanceMeters)
    {
        // The first four arrays are cloned, which keeps the source length and throws on null. The
        // last four go through Copy4, which always yields four elements.
        var slim = new TelemetryFrameSlim(
            (float[])frame.TyreTemps.Clone(),
            (float[])frame.TyrePressures.Clone(),
            (float[])frame.SuspensionTravel.Clone(),
            (float[])frame.BrakeTemp.Clone(),
            Copy4(frame.TyreWear),
            Copy4(frame.TyreTempInner),
            Copy4(frame.TyreTempMiddle),
            Copy4(frame.TyreTempOuter)
        )
        {
            // Match the omit convention used elsewhere in this type — non-PISTA sims have
            // no Published mask concept; serializing 0 would read as "all channels absent".
            PublishedChannels = frame.SimulatorId == SeldeVel.Shared.Simulators.SimulatorId.PISTAMotorsport
                ? (long)frame.Published
                : null,
            DistanceNorm = frame.NormalizedCarPosition,
            DistanceMeters = distanceMeters,
            Throttle = frame.Throttle,
            Brake = frame.Brake,
            Clutch = frame.Clutch,
            SteeringAngle = frame.SteeringAngle,
            SpeedKmh = frame.SpeedKmh,
            Rpm = frame.Rpm,
            Gear = frame.Gear,
            AccGLateral = frame.AccGLateral,
            AccGFrontal = frame.AccGFrontal,
            AccGVertical = frame.AccGVertical,
            WorldX = frame.CarWorldX,
            WorldZ = frame.CarWorldZ,
            FuelLiters = frame.FuelLiters,
            TurboBoost = frame.TurboBoost,
            BrakeBias = frame.BrakeBias,
            Drs = frame.Drs,
            PitLimiterOn = frame.PitLimiterOn,
            Tc = frame.Tc,
            TcActive = frame.TcActive,
            Abs = frame.Abs,
            AbsActive = frame.AbsActive,
            KersCharge = frame.KersCharge,
            KersInput = frame.KersInput,
            ErsMode = frame.ErsPowerLevel,
            EngineBrake = frame.EngineBrake,
            MotorMap = frame.MotorMap,
            TcSlip = frame.TcSlip,
            FrontArb = frame.FrontArb,
            RearArb = frame.RearArb,
            RideHeightFront = frame.RideHeight.Length > 0 ? frame.RideHeight[0] : 0f,
            RideHeightRear = frame.RideHeight.Length > 1 ? frame.RideHeight[1] : 0f,
            IsValid = frame.IsValidLap,
            CurrentLapTimeMs = frame.CurrentLapTimeMs,
            Timestamp = frame.Timestamp
        };

        // Null when either Lmu or its Player is null, and in that case the flat-field values stay
        // as copied.
        var player = frame.Lmu?.Player;
        if (player is not null)
        {
            // Runs after the object initializer so that slice values win over the flat fields
            // copied above.
            ApplyLmu(slim, player);
        }

        return slim;
    }

    /// <summary>
    /// Always returns a new four-element array: null gives four zeros, a longer source is cut to
    /// its first four elements, and a shorter one is padded with zeros, e.g. [1, 2] becomes [1, 2,
    /// 0, 0].
    /// </summary>
    private static float[] Copy4(float[] source)
    {
        var copy = new float[4];
        if (source is null)
        {
            return copy;
        }

        // Math.Min keeps the copy within both the source length and the four-slot destination.
        Array.Copy(source, copy, Math.Min(source.Length, 4));
        return copy;
    }

    /// <summary>
    /// Overwrites slim fields with LMU player slice values so downstream readers
    /// see sim-native data when the upstream frame populated both the flat fields
    /// and the LMU player slice.
    /// </summary>
    private static void ApplyLmu(TelemetryFrameSlim slim, LmuPlayerSample player)
    {
        slim.FuelLiters = player.FuelLiters;
        slim.TurboBoost = player.TurboBoost;
        // BrakeBias takes the slice's RearBrakeBias value.
        slim.BrakeBias = player.RearBrakeBias;
        slim.Tc = player.Tc;
        slim.TcMax = player.TcMax;
        slim.TcSlip = player.TcSlip;
        slim.TcSlipMax = player.TcSlipMax;
        slim.TcCut = player.TcCut;
        slim.TcCutMax = player.TcCutMax;
        slim.Abs = player.Abs;
        slim.AbsMax = player.AbsMax;
        slim.BrakeMigration = player.Migration;
        slim.MotorMap = player.MotorMap;
        slim.MotorMapMax = player.MotorMapMax;
        slim.FrontArb = player.FrontAntiSway;
        slim.FrontArbMax = player.FrontAntiSwayMax;
        slim.RearArb = player.RearAntiSway;
        slim.RearArbMax = player.RearAntiSwayMax;
        slim.LiftCoast = player.LiftAndCoast;
        slim.VirtualEnergy = player.VirtualEnergy;
        slim.StateOfCharge = player.StateOfCharge;
        slim.BatteryFraction = player.BatteryChargeFraction;
        slim.RegenKw = player.RegenKw;
        slim.WaterTemp = player.WaterTempC;
        slim.OilTemp = player.OilTempC;
        // These replace the values read from TelemetryFrame.RideHeight.
        slim.RideHeightFront = player.FrontRideHeight;
        slim.RideHeightRear = player.RearRideHeight;
        // Each array is replaced with a newly built one, and slice index 0..3 maps to array index
        // 0..3. Inner temperatures come from the Left fields and outer from the Right fields.
        // TyreTemps and SuspensionTravel are not touched, so they keep the full frame's values.
        slim.TyreTempInner = new[] { player.TyreLeftC0, player.TyreLeftC1, player.TyreLeftC2, player.TyreLeftC3 };
        slim.TyreTempMiddle = new[] { player.TyreCenterC0, player.TyreCenterC1, player.TyreCenterC2, player.TyreCenterC3 };
        slim.TyreTempOuter = new[] { player.TyreRightC0, player.TyreRightC1, player.TyreRightC2, player.TyreRightC3 };
        slim.TyreCarcass = new[] { player.CarcassC0, player.CarcassC1, player.CarcassC2, player.CarcassC3 };
        slim.TyrePressures = new[] { player.Pressure0, player.Pressure1, player.Pressure2, player.Pressure3 };
        slim.TyreWear = new[] { player.Wear0, player.Wear1, player.Wear2, player.Wear3 };
        slim.BrakeTemp = new[] { player.BrakeTemp0, player.BrakeTemp1, player.BrakeTemp2, player.BrakeTemp3 };
    }
}
