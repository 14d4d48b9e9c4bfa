/*
 * Converts telemetry frames to a flat row shape for Parquet storage, and rows back to frames.
 * FromFrame copies each scalar field straight across, splits each per-wheel array into four named
 * properties by index, and turns the frame timestamp into UTC ticks. ToFrame reverses this: it
 * rebuilds each per-wheel array in FL, FR, RL, RR order and rebuilds the timestamp from the ticks.
 * The two methods share no state and each call makes a new object, so both must use the same index
 * order for a round trip to put each value back on the same wheel.
 */
namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Mirror plano de <see cref="TelemetryFrameSlim"/> consumible por
/// Parquet.Net via reflection de propiedades públicas. Los arrays de
/// TelemetryFrameSlim se aplanan a propiedades planas (FL/FR/RL/RR) para
/// tener columnas explícitas en lugar de arrays inline.
/// </summary>
public sealed class LapParquetRow
{
    /// <summary>
    /// Nullable, and copied unchanged in both directions, so a frame with no published-channel
    /// value comes back as null rather than zero.
    /// </summary>
    public long? PublishedChannels { get; set; }

    /// <summary>
    /// Each scalar property from here down maps to the frame member of the same name. Parquet.Net
    /// takes column names from property names by default, so renaming one changes the stored
    /// column, and both conversion methods must be updated with it.
    /// </summary>
    public float DistanceNorm { get; set; }
    public float DistanceMeters { get; set; }
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public float Clutch { get; set; }
    public float SteeringAngle { get; set; }
    public float SpeedKmh { get; set; }
    public float Rpm { get; set; }
    /// <summary>
    /// Gear is an integer column copied as is, with no remapping of its values in either direction.
    /// </summary>
    public int Gear { get; set; }
    public float AccGLateral { get; set; }
    public float AccGFrontal { get; set; }
    public float AccGVertical { get; set; }
    public float WorldX { get; set; }
    public float WorldZ { get; set; }

    /// <summary>
    /// Each wheel group of four is filled from array indices 0 to 3 in the order FL, FR, RL, RR. A
    /// new group needs properties here plus matching lines in both FromFrame and ToFrame.
    /// </summary>
    public float TyreTempFL { get; set; }
    public float TyreTempFR { get; set; }
    public float TyreTempRL { get; set; }
    public float TyreTempRR { get; set; }

    public float TyrePressureFL { get; set; }
    public float TyrePressureFR { get; set; }
    public float TyrePressureRL { get; set; }
    public float TyrePressureRR { get; set; }

    public float SuspensionFL { get; set; }
    public float SuspensionFR { get; set; }
    public float SuspensionRL { get; set; }
    public float SuspensionRR { get; set; }

    public float BrakeTempFL { get; set; }
    public float BrakeTempFR { get; set; }
    public float BrakeTempRL { get; set; }
    public float BrakeTempRR { get; set; }

    // Wear per wheel.
    public float TyreWearFL { get; set; }
    public float TyreWearFR { get; set; }
    public float TyreWearRL { get; set; }
    public float TyreWearRR { get; set; }

    // Per-zone tyre surface temps.
    public float TyreInnerFL { get; set; }
    public float TyreInnerFR { get; set; }
    public float TyreInnerRL { get; set; }
    public float TyreInnerRR { get; set; }

    public float TyreMiddleFL { get; set; }
    public float TyreMiddleFR { get; set; }
    public float TyreMiddleRL { get; set; }
    public float TyreMiddleRR { get; set; }

    public float TyreOuterFL { get; set; }
    public float TyreOuterFR { get; set; }
    public float TyreOuterRL { get; set; }
    public float TyreOuterRR { get; set; }

    public float TyreCarcassFL { get; set; }
    public float TyreCarcassFR { get; set; }
    public float TyreCarcassRL { get; set; }
    public float TyreCarcassRR { get; set; }

    /// <summary>
    /// Fuel, boost, bias and DRS are single floats copied without any unit conversion in either
    /// direction.
    /// </summary>
    public float FuelLiters { get; set; }
    public float TurboBoost { get; set; }
    public float BrakeBias { get; set; }
    public float Drs { get; set; }
    /// <summary>
    /// Bool channels such as this one, TcActive and AbsActive are stored as bool columns and copied
    /// without conversion.
    /// </summary>
    public bool PitLimiterOn { get; set; }

    // --- Driver aids + setup fields ---

    public float Tc { get; set; }
    /// <summary>
    /// Each setting and its Max partner are separate columns, and nothing here checks that the
    /// value stays within the maximum.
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
    public float MotorMap { get; set; }
    public float MotorMapMax { get; set; }

    /// <summary>
    /// Anti-roll bar settings follow the same pairing of a value and its Max.
    /// </summary>
    public float FrontArb { get; set; }
    public float FrontArbMax { get; set; }
    public float RearArb { get; set; }
    public float RearArbMax { get; set; }

    public float LiftCoast { get; set; }

    // --- KERS / ERS / energy slot ---
    public float KersCharge { get; set; }
    /// <summary>
    /// Energy channels are copied one to one, and ErsMode is the only integer among them.
    /// </summary>
    public float KersInput { get; set; }
    public float VirtualEnergy { get; set; }
    public float StateOfCharge { get; set; }
    public float BatteryFraction { get; set; }
    public float RegenKw { get; set; }
    public int ErsMode { get; set; }
    public float EngineBrake { get; set; }

    // --- Temperaturas y alturas ---
    public float WaterTemp { get; set; }
    /// <summary>
    /// Ride heights are separate front and rear columns, not a per-wheel group of four.
    /// </summary>
    public float OilTemp { get; set; }
    public float RideHeightFront { get; set; }
    public float RideHeightRear { get; set; }

    /// <summary>
    /// IsValid and CurrentLapTimeMs pass through unchanged, and the lap time stays an int of
    /// milliseconds.
    /// </summary>
    public bool IsValid { get; set; }
    public int CurrentLapTimeMs { get; set; }
    /// <summary>
    /// Holds raw UTC ticks rather than a DateTime. ToFrame treats zero or a negative value as
    /// missing.
    /// </summary>
    public long TimestampUtcTicks { get; set; }

    /// <summary>
    /// Uses ElementAtOrDefault, so a per-wheel array shorter than four leaves the missing wheels at
    /// 0, and any elements past index 3 are dropped. For example, TyreTemps [80, 82] gives
    /// TyreTempFL 80, TyreTempFR 82, TyreTempRL 0 and TyreTempRR 0. The arrays must not be null,
    /// because ElementAtOrDefault throws on a null source. The timestamp goes through
    /// ToUniversalTime, which leaves a Utc value unchanged and treats Local and Unspecified values
    /// as local time before shifting them.
    /// </summary>
    public static LapParquetRow FromFrame(TelemetryFrameSlim f) => new()
    {
        PublishedChannels = f.PublishedChannels,
        DistanceNorm = f.DistanceNorm,
        DistanceMeters = f.DistanceMeters,
        Throttle = f.Throttle,
        Brake = f.Brake,
        Clutch = f.Clutch,
        SteeringAngle = f.SteeringAngle,
        SpeedKmh = f.SpeedKmh,
        Rpm = f.Rpm,
        Gear = f.Gear,
        AccGLateral = f.AccGLateral,
        AccGFrontal = f.AccGFrontal,
        AccGVertical = f.AccGVertical,
        WorldX = f.WorldX,
        WorldZ = f.WorldZ,
        TyreTempFL = f.TyreTemps.ElementAtOrDefault(0),
        TyreTempFR = f.TyreTemps.ElementAtOrDefault(1),
        TyreTempRL = f.TyreTemps.ElementAtOrDefault(2),
        TyreTempRR = f.TyreTemps.ElementAtOrDefault(3),
        TyrePressureFL = f.TyrePressures.ElementAtOrDefault(0),
        TyrePressureFR = f.TyrePressures.ElementAtOrDefault(1),
        TyrePressureRL = f.TyrePressures.ElementAtOrDefault(2),
        TyrePressureRR = f.TyrePressures.ElementAtOrDefault(3),
        SuspensionFL = f.SuspensionTravel.ElementAtOrDefault(0),
        SuspensionFR = f.SuspensionTravel.ElementAtOrDefault(1),
        SuspensionRL = f.SuspensionTravel.ElementAtOrDefault(2),
        SuspensionRR = f.SuspensionTravel.ElementAtOrDefault(3),
        BrakeTempFL = f.BrakeTemp.ElementAtOrDefault(0),
        BrakeTempFR = f.BrakeTemp.ElementAtOrDefault(1),
        BrakeTempRL = f.BrakeTemp.ElementAtOrDefault(2),
        BrakeTempRR = f.BrakeTemp.ElementAtOrDefault(3),
        TyreWearFL = f.TyreWear.ElementAtOrDefault(0),
        TyreWearFR = f.TyreWear.ElementAtOrDefault(1),
        TyreWearRL = f.TyreWear.ElementAtOrDefault(2),
        TyreWearRR = f.TyreWear.ElementAtOrDefault(3),
        TyreInnerFL = f.TyreTempInner.ElementAtOrDefault(0),
        TyreInnerFR = f.TyreTempInner.ElementAtOrDefault(1),
        TyreInnerRL = f.TyreTempInner.ElementAtOrDefault(2),
        TyreInnerRR = f.TyreTempInner.ElementAtOrDefault(3),
        TyreMiddleFL = f.TyreTempMiddle.ElementAtOrDefault(0),
        TyreMiddleFR = f.TyreTempMiddle.ElementAtOrDefault(1),
        TyreMiddleRL = f.TyreTempMiddle.ElementAtOrDefault(2),
        TyreMiddleRR = f.TyreTempMiddle.ElementAtOrDefault(3),
        TyreOuterFL = f.TyreTempOuter.ElementAtOrDefault(0),
        TyreOuterFR = f.TyreTempOuter.ElementAtOrDefault(1),
        TyreOuterRL = f.TyreTempOuter.ElementAtOrDefault(2),
        TyreOuterRR = f.TyreTempOuter.ElementAtOrDefault(3),
        TyreCarcassFL = f.TyreCarcass.ElementAtOrDefault(0),
        TyreCarcassFR = f.TyreCarcass.ElementAtOrDefault(1),
        TyreCarcassRL = f.TyreCarcass.ElementAtOrDefault(2),
        TyreCarcassRR = f.TyreCarcass.ElementAtOrDefault(3),
        FuelLiters = f.FuelLiters,
        TurboBoost = f.TurboBoost,
        BrakeBias = f.BrakeBias,
        Drs = f.Drs,
        PitLimiterOn = f.PitLimiterOn,
        Tc = f.Tc,
        TcMax = f.TcMax,
        TcActive = f.TcActive,
        TcSlip = f.TcSlip,
        TcSlipMax = f.TcSlipMax,
        TcCut = f.TcCut,
        TcCutMax = f.TcCutMax,
        Abs = f.Abs,
        AbsMax = f.AbsMax,
        AbsActive = f.AbsActive,
        BrakeMigration = f.BrakeMigration,
        MotorMap = f.MotorMap,
        MotorMapMax = f.MotorMapMax,
        FrontArb = f.FrontArb,
        FrontArbMax = f.FrontArbMax,
        RearArb = f.RearArb,
        RearArbMax = f.RearArbMax,
        LiftCoast = f.LiftCoast,
        KersCharge = f.KersCharge,
        KersInput = f.KersInput,
        VirtualEnergy = f.VirtualEnergy,
        StateOfCharge = f.StateOfCharge,
        BatteryFraction = f.BatteryFraction,
        RegenKw = f.RegenKw,
        ErsMode = f.ErsMode,
        EngineBrake = f.EngineBrake,
        WaterTemp = f.WaterTemp,
        OilTemp = f.OilTemp,
        RideHeightFront = f.RideHeightFront,
        RideHeightRear = f.RideHeightRear,
        IsValid = f.IsValid,
        CurrentLapTimeMs = f.CurrentLapTimeMs,
        TimestampUtcTicks = f.Timestamp.ToUniversalTime().Ticks,
    };

    /// <summary>
    /// Always builds four-element arrays, so the [80, 82] example above comes back as [80, 82, 0,
    /// 0], not at its original length. A positive tick count becomes a DateTime of kind Utc. Zero
    /// or negative ticks fall back to DateTime.UtcNow at the moment of conversion, so such a row
    /// does not round-trip and two calls can give different timestamps.
    /// </summary>
    public TelemetryFrameSlim ToFrame() => new()
    {
        PublishedChannels = PublishedChannels,
        DistanceNorm = DistanceNorm,
        DistanceMeters = DistanceMeters,
        Throttle = Throttle,
        Brake = Brake,
        Clutch = Clutch,
        SteeringAngle = SteeringAngle,
        SpeedKmh = SpeedKmh,
        Rpm = Rpm,
        Gear = Gear,
        AccGLateral = AccGLateral,
        AccGFrontal = AccGFrontal,
        AccGVertical = AccGVertical,
        WorldX = WorldX,
        WorldZ = WorldZ,
        TyreTemps = [TyreTempFL, TyreTempFR, TyreTempRL, TyreTempRR],
        TyrePressures = [TyrePressureFL, TyrePressureFR, TyrePressureRL, TyrePressureRR],
        SuspensionTravel = [SuspensionFL, SuspensionFR, SuspensionRL, SuspensionRR],
        BrakeTemp = [BrakeTempFL, BrakeTempFR, BrakeTempRL, BrakeTempRR],
        TyreWear = [TyreWearFL, TyreWearFR, TyreWearRL, TyreWearRR],
        TyreTempInner = [TyreInnerFL, TyreInnerFR, TyreInnerRL, TyreInnerRR],
        TyreTempMiddle = [TyreMiddleFL, TyreMiddleFR, TyreMiddleRL, TyreMiddleRR],
        TyreTempOuter = [TyreOuterFL, TyreOuterFR, TyreOuterRL, TyreOuterRR],
        TyreCarcass = [TyreCarcassFL, TyreCarcassFR, TyreCarcassRL, TyreCarcassRR],
        FuelLiters = FuelLiters,
        TurboBoost = TurboBoost,
        BrakeBias = BrakeBias,
        Drs = Drs,
        PitLimiterOn = PitLimiterOn,
        Tc = Tc,
        TcMax = TcMax,
        TcActive = TcActive,
        TcSlip = TcSlip,
        TcSlipMax = TcSlipMax,
        TcCut = TcCut,
        TcCutMax = TcCutMax,
        Abs = Abs,
        AbsMax = AbsMax,
        AbsActive = AbsActive,
        BrakeMigration = BrakeMigration,
        MotorMap = MotorMap,
        MotorMapMax = MotorMapMax,
        FrontArb = FrontArb,
        FrontArbMax = FrontArbMax,
        RearArb = RearArb,
        RearArbMax = RearArbMax,
        LiftCoast = LiftCoast,
        KersCharge = KersCharge,
        KersInput = KersInput,
        VirtualEnergy = VirtualEnergy,
        StateOfCharge = StateOfCharge,
        BatteryFraction = BatteryFraction,
        RegenKw = RegenKw,
        ErsMode = ErsMode,
        EngineBrake = EngineBrake,
        WaterTemp = WaterTemp,
        OilTemp = OilTemp,
        RideHeightFront = RideHeightFront,
        RideHeightRear = RideHeightRear,
        IsValid = IsValid,
        CurrentLapTimeMs = CurrentLapTimeMs,
        Timestamp = TimestampUtcTicks > 0
            ? new DateTime(TimestampUtcTicks, DateTimeKind.Utc)
            : DateTime.UtcNow,
    };
}
