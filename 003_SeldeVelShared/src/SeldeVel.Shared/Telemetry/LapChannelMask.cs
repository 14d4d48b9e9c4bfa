namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Semantic mask of channels observed for the whole COMPLETE, unique lap contained
/// in one durable <c>.lap</c> object. Stored in the SQLite index as a signed 64-bit
/// bit pattern; local APIs return this enum as the canonical unsigned publication
/// value. A true mask must be proven complete by lap number, lap time, boundary
/// coverage and declaring-column cardinality. Missing/incomplete proof or any
/// row-level <c>CumulativeChannelPublication</c> conflict is false.
/// </summary>
[System.Flags]
public enum LapChannelMask : long
{
    /// <summary>The lap is not a local-complete publication proof.</summary>
    None = 0L,

    /// <summary>Fuel level.</summary>
    Fuel = 1L << 0,

    /// <summary>Raw turbo boost. Missing is unknown, never zero.</summary>
    Turbo = 1L << 1,

    /// <summary>Vendor-normalized brake-bias field.</summary>
    BrakeBias = 1L << 2,

    /// <summary>Vendor-normalized rear-axle brake-bias field.</summary>
    BrakeBiasRear = 1L << 3,

    /// <summary>Stored DRS speed-recquirement window. Not immediate availability.</summary>
    Drs = 1L << 4,

    /// <summary>Pit limiter.</summary>
    PitLimiter = 1L << 5,

    /// <summary>Explicit vendor TC/ASR setting or level.</summary>
    Tc = 1L << 6,

    /// <summary>Proven system TC/ASR activity state.</summary>
    TcActive = 1L << 7,

    /// <summary>Explicit vendor ABS setting or level.</summary>
    Abs = 1L << 8,

    /// <summary>Proven system ABS activity state.</summary>
    AbsActive = 1L << 9,

    /// <summary>TC/ASR intervention magnitude.</summary>
    TcSlip = 1L << 10,

    /// <summary>TC/ASR cut intervention.</summary>
    TcCut = 1L << 11,

    /// <summary>Center-differential/control balance.</summary>
    Migration = 1L << 12,

    /// <summary>Engine mapping.</summary>
    MotorMap = 1L << 13,

    /// <summary>Front anti-roll-bar control.</summary>
    FrontArb = 1L << 14,

    /// <summary>Rear anti-roll-bar control.</summary>
    RearArb = 1L << 15,

    /// <summary>Lift-and-coast control.</summary>
    LiftCoast = 1L << 16,

    /// <summary>KERS/energy battery charge.</summary>
    KersCharge = 1L << 17,

    /// <summary>KERS/energy system input.</summary>
    KersInput = 1L << 18,

    /// <summary>Virtual-energy percentage.</summary>
    VirtualEnergy = 1L << 19,

    /// <summary>Explicit battery or virtual-energy state of charge.</summary>
    StateOfCharge = 1L << 20,

    /// <summary>Neutral [0, 1] battery or virtual-energy fraction from an
    /// unnamed authoritative simulator scale.</summary>
    BatteryFraction = 1L << 21,

    /// <summary>Regenerative or brake-to-energy operating mode.</summary>
    Regen = 1L << 22,

    /// <summary>Energy-recovery mode.</summary>
    ErsMode = 1L << 23,

    /// <summary>Engine-braking setting.</summary>
    EngineBrake = 1L << 24,

    /// <summary>Mean tyre wear available for all four tyres.</summary>
    TyreWear = 1L << 25,

    /// <summary>Inner tyre temperature.</summary>
    TyreInner = 1L << 26,

    /// <summary>Middle tyre temperature.</summary>
    TyreMiddle = 1L << 27,

    /// <summary>Outer tyre temperature.</summary>
    TyreOuter = 1L << 28,

    /// <summary>Water temperature.</summary>
    Water = 1L << 29,

    /// <summary>Oil temperature.</summary>
    Oil = 1L << 30,

    /// <summary>Suspension ride height.</summary>
    RideHeight = 1L << 31,

    /// <summary>Raw carcass temperature. Distinct from normalized core/profile.</summary>
    TyreCarcass = 1L << 32,

    /// <summary>Raw tyre-core temperature.</summary>
    TyreCore = 1L << 33,

    /// <summary>Raw tyre pressure.</summary>
    TyrePressure = 1L << 34,

    /// <summary>Raw brake temperature.</summary>
    BrakeTemp = 1L << 35,

    /// <summary>Raw suspension travel/deflection.</summary>
    Suspension = 1L << 36,

    /// <summary>Native simulator speed sample for this lap.</summary>
    Speed = 1L << 37,

    /// <summary>Engine RPM.</summary>
    Rpm = 1L << 38,

    /// <summary>Signed gear.</summary>
    Gear = 1L << 39,

    /// <summary>Throttle.</summary>
    Throttle = 1L << 40,

    /// <summary>Brake.</summary>
    Brake = 1L << 41,

    /// <summary>Clutch.</summary>
    Clutch = 1L << 42,

    /// <summary>Steering angle.</summary>
    Steering = 1L << 43,

    /// <summary>Car world position. The native Y/vertical coordinate is excluded.</summary>
    WorldPositionXZ = 1L << 44,

    /// <summary>Lateral acceleration, never rotation about the lateral axis.</summary>
    AccLateral = 1L << 45,

    /// <summary>Longitudinal acceleration axis.</summary>
    AccLongitudinal = 1L << 46,

    /// <summary>Vertical acceleration axis.</summary>
    AccVertical = 1L << 47,

    /// <summary>Normalized position unit, never converted into distance.</summary>
    NormalizedPosition = 1L << 48,

    /// <summary>Native spline-progress distance, never a GPS/geodetic distance.</summary>
    LapSplineDistance = 1L << 49,

    /// <summary>In-lap fused timing sample.</summary>
    LapTime = 1L << 50,
}
