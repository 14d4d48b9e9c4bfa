/*
 * Holds one captured sample of simulator state as a mutable bag of properties, grouped into
 * motion, per-wheel arrays, environment, session and lap state, track position, banded gauges,
 * text identifiers and rival entries. System.Text.Json serializes it, always skipping AcConditions
 * and VehicleEntry and dropping Lmu when it is null. TelemetryFrameSlim.FromFullFrame reads a
 * subset of these properties to build the compact per-sample record stored in lap traces. The Lmu
 * player slice, when present, overrides many of the flat values in that compact record.
 */
using System.Text.Json.Serialization;
using SeldeVel.Shared.Simulators;

namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Per-wheel arrays default to four zeroed elements, CarDamage to five and RideHeight to two. The
/// lengths are not enforced, so a setter can replace any array with one of another length or with
/// null.
/// </summary>
public class TelemetryFrame
{
    /// <summary>
    /// FromFullFrame keeps the Published mask only when this equals PISTAMotorsport; for every
    /// other value the compact record's PublishedChannels stays null.
    /// </summary>
    public SimulatorId SimulatorId { get; set; }

    // Motion
    public float SpeedKmh { get; set; }
    public float Rpm { get; set; }
    public int Gear { get; set; }
    public float FuelLiters { get; set; }
    public float MaxFuelLiters { get; set; }
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public float Clutch { get; set; }

    /// <summary>
    /// FromFullFrame clones this array, so a replacement array of another length carries that
    /// length into the compact record. A null array makes the Clone call throw; the same holds for
    /// TyrePressures, SuspensionTravel and BrakeTemp.
    /// </summary>
    public float[] TyreTemps { get; set; } = new float[4];

    /// <summary>
    /// Copied through Copy4, so the compact record always gets exactly four elements, even from a
    /// null or oddly sized array; TyreTempMiddle, TyreTempOuter and TyreWear are copied the same
    /// way.
    /// </summary>
    public float[] TyreTempInner { get; set; } = new float[4];

    public float[] TyreTempMiddle { get; set; } = new float[4];

    public float[] TyreTempOuter { get; set; } = new float[4];

    public float[] TyrePressures { get; set; } = new float[4];

    public float[] TyreWear { get; set; } = new float[4];

    public float[] TyreSlip { get; set; } = new float[4];

    public float[] TyreLoad { get; set; } = new float[4];

    public float[] WheelAngularSpeed { get; set; } = new float[4];

    public float[] TyreDirtyLevel { get; set; } = new float[4];

    public float[] CamberRad { get; set; } = new float[4];

    public float[] SuspensionTravel { get; set; } = new float[4];

    public float[] BrakeTemp { get; set; } = new float[4];

    /// <summary>
    /// Five elements rather than the four-wheel layout; the compact record does not copy it.
    /// </summary>
    public float[] CarDamage { get; set; } = new float[5];

    /// <summary>
    /// The compact record reads index 0 as front and index 1 as rear ride height, using 0 for any
    /// missing index, e.g. a one-element array yields a rear value of 0.
    /// </summary>
    public float[] RideHeight { get; set; } = new float[2];

    public float AccGLateral { get; set; }

    public float AccGFrontal { get; set; }

    public float AccGVertical { get; set; }

    public float VelocityX { get; set; }

    public float VelocityY { get; set; }

    public float VelocityZ { get; set; }

    public float LocalVelocityX { get; set; }

    public float LocalVelocityY { get; set; }

    public float LocalVelocityZ { get; set; }

    public float LocalAngularVelX { get; set; }

    public float LocalAngularVelY { get; set; }

    public float LocalAngularVelZ { get; set; }

    public float Heading { get; set; }

    public float Pitch { get; set; }

    public float Roll { get; set; }

    public float CgHeight { get; set; }

    public float SteeringAngle { get; set; }

    public float Tc { get; set; }

    public bool TcActive { get; set; }

    public float TcSlip { get; set; }

    public float Abs { get; set; }

    public bool AbsActive { get; set; }

    public float Drs { get; set; }

    public bool DrsAvailable { get; set; }

    public bool DrsEnabled { get; set; }

    public bool DrsInstalled { get; set; }

    public float KersCharge { get; set; }

    public float KersInput { get; set; }

    public float KersCurrentKJ { get; set; }

    public int ErsRecoveryLevel { get; set; }

    /// <summary>
    /// Copied into the compact record's ErsMode; ErsRecoveryLevel and ErsIsCharging are not carried
    /// over.
    /// </summary>
    public int ErsPowerLevel { get; set; }

    public bool ErsIsCharging { get; set; }

    public float TurboBoost { get; set; }

    public float BrakeBias { get; set; }

    /// <summary>
    /// Widened from int to float when copied into the compact record; EngineBrake gets the same
    /// treatment.
    /// </summary>
    public int MotorMap { get; set; }

    public float FrontArb { get; set; }

    public float RearArb { get; set; }

    public float FrontWing { get; set; }

    public float RearWing { get; set; }

    public float PerformanceMeter { get; set; }

    public int EngineBrake { get; set; }

    // Environment
    public float AirTemp { get; set; }
    public float RoadTemp { get; set; }
    public float RainDensity { get; set; }

    public float AirDensity { get; set; }

    public float Ballast { get; set; }

    /// <summary>
    /// Session-invariant condition fields. Not serialized.
    /// </summary>
    [JsonIgnore]
    public AcConditionFrameSlice? AcConditions { get; set; }

    // Session / lap state
    public int LapCount { get; set; }
    /// <summary>
    /// Copied unchanged into the compact record together with IsValidLap, which becomes IsValid
    /// there.
    /// </summary>
    public int CurrentLapTimeMs { get; set; }
    public int LastLapTimeMs { get; set; }
    public int BestLapTimeMs { get; set; }
    public int Position { get; set; }
    public int CompletedLaps { get; set; }
    public float SessionTimeLeft { get; set; }

    public float ScheduledSessionMinutes { get; set; }

    public int AdditionalLaps { get; set; }

    public float DistanceTraveled { get; set; }

    /// <summary>Whether <see cref="DistanceTraveled"/> is measured along the track spline.</summary>
    public bool DistanceIsLapSpline { get; set; }

    // Track position
    public float NormalizedCarPosition { get; set; }
    /// <summary>
    /// Only the X and Z world coordinates reach the compact record, as WorldX and WorldZ; CarWorldY
    /// is dropped.
    /// </summary>
    public float CarWorldX { get; set; }
    public float CarWorldY { get; set; }

    public float CarWorldZ { get; set; }

    public int CurrentSectorIndex { get; set; }

    public int LastSectorTimeMs { get; set; }

    public int Sector1TimeMs { get; set; }

    public int Sector2TimeMs { get; set; }

    public int Sector3TimeMs { get; set; }

    public int Flag { get; set; }

    public int PenaltyTimeMs { get; set; }

    public int NumberOfLaps { get; set; }

    public int NumberOfCars { get; set; }
    public int PlayerCarID { get; set; }
    public bool IsInPit { get; set; }
    public bool IsInPitLine { get; set; }

    /// <summary>
    /// Stored as IsValid in the compact record.
    /// </summary>
    public bool IsValidLap { get; set; }

    public int ResultStatus { get; set; }

    public bool IsSafetyCar { get; set; }

    public bool IsPaused { get; set; }

    public bool PitLimiterOn { get; set; }

    public int NumberOfTyresOut { get; set; }

    public bool IsAIControlled { get; set; }

    public bool IsSeasonPack2026 { get; set; }

    // Capability tier 2: banded gauges.

    public float MaxRpm { get; set; }

    public int SectorCount { get; set; }

    public bool PenaltiesEnabled { get; set; }

    public float AidFuelRate { get; set; }

    public float AidTyreRate { get; set; }

    public float AidMechanicalDamage { get; set; }

    public bool AidTyreBlankets { get; set; }

    public float AidStabilityControl { get; set; }

    public bool AidAutoClutch { get; set; }

    public bool AidAutoBlip { get; set; }

    /// <summary>
    /// Cast to long for the compact record's PublishedChannels, and only for PISTAMotorsport
    /// frames.
    /// </summary>
    public LapChannelMask Published { get; set; }

    /// <summary>
    /// Sim-native extension payload; omitted from the serialized output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LmuLiveSlice? Lmu { get; set; }

    // textual strings
    public string SessionInstanceId { get; set; } = string.Empty;

    public string TrackName { get; set; } = string.Empty;

    public string CarModel { get; set; } = string.Empty;

    /// <summary>
    /// Vehicle file entry. Not serialized.
    /// </summary>
    [JsonIgnore]
    public string VehicleEntry { get; set; } = string.Empty;

    public string CarId { get; set; } = string.Empty;

    public string TrackId { get; set; } = string.Empty;

    public string LayoutKind { get; set; } = string.Empty;

    public string LayoutId { get; set; } = string.Empty;

    public string TyreCompound { get; set; } = string.Empty;

    public string SessionType { get; set; } = string.Empty;

    public string PlayerName { get; set; } = string.Empty;

    public string PlayerSurname { get; set; } = string.Empty;

    public string PlayerNick { get; set; } = string.Empty;

    // ── Capability tier 3: structured arrays ──

    public List<RivalEntry> Rivals { get; set; } = [];

    /// <summary>UTC time the frame was captured.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
