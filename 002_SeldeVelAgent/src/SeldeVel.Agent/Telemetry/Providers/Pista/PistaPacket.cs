/*
 * An immutable record holding one telemetry snapshot, with constants that name the shared memory
 * map and its data mutex and give the expected magic value, protocol version and byte size. Two
 * derived properties turn the normalized lap position into a distance in meters, but only when
 * both the track length and the position are usable.
 */
namespace SeldeVel.Agent.Telemetry.Providers.Pista;

public sealed record PistaPacket
{
    /// <summary>
    /// The Local\ prefix places the named map in the current session's kernel object namespace
    /// rather than the global one.
    /// </summary>
    public const string MapName = @"Local\PISTASharedMemoryV2.2";
    /// <summary>
    /// The mutex name is built by appending ".Data" to MapName, so renaming the map also renames
    /// the mutex.
    /// </summary>
    public const string DataMutexName = MapName + ".Data";
    public const int Magic = 0x32545350; // "PST2" little-endian.
    public const int ProtocolVersion = 2;
    public const int ByteCount = 1_376;

    /// <summary>
    /// This is nullable, so it stays null whenever an initializer leaves it unset.
    /// </summary>
    internal PistaNativeMode? NativeMode { get; init; }
    public int Status { get; init; }
    public int Sequence { get; init; }
    public DateTime PublishedUtc { get; init; }
    public float SpeedKmh { get; init; }
    public int NativeGear { get; init; }
    public int Rpm { get; init; }
    public float Throttle { get; init; }
    public float Brake { get; init; }
    public float Clutch { get; init; }
    public float SteeringFraction { get; init; }
    public float SteeringDegrees { get; init; }
    public float WorldX { get; init; }
    public float WorldY { get; init; }
    public float WorldZ { get; init; }
    public float NormalizedPosition { get; init; }
    public float FuelLiters { get; init; }
    public float FuelCapacityLiters { get; init; }
    public int MaxRpm { get; init; }
    public bool InGarage { get; init; }
    public bool InPitlane { get; init; }
    public int NativeFlag { get; init; }
    public float SessionSecondsRemaining { get; init; }
    public int SessionLapsRemaining { get; init; }
    public int CurrentLapMs { get; init; }
    public int LastLapMs { get; init; }
    public int BestLapMs { get; init; }
    public int CurrentSector { get; init; }
    /// <summary>
    /// Array properties default to empty arrays rather than null, so callers can read Length safely
    /// when an initializer omits them.
    /// </summary>
    public int[] CurrentSectorMs { get; init; } = [];
    public int CompletedLaps { get; init; }
    public bool CurrentLapValid { get; init; }
    public int Position { get; init; }
    public string VehicleName { get; init; } = string.Empty;
    public string TrackName { get; init; } = string.Empty;
    public string TrackConfiguration { get; init; } = string.Empty;
    public double TrackLengthMeters { get; init; }
    public int SessionTotalLaps { get; init; }
    public double SessionTotalSeconds { get; init; }
    public int NativeSessionType { get; init; }
    public double TrackTemperatureC { get; init; }
    public double ReportedAirTemperatureC { get; init; }
    public double WetnessFraction { get; init; }

    public bool LastLapValid { get; init; }
    public double LastLapSeconds { get; init; }
    public double[] LastSectorSeconds { get; init; } = [];
    public int MaxGears { get; init; }
    public bool EngineOn { get; init; }
    public double RearBrakeBiasFraction { get; init; }
    public double[] WorldVelocityMps { get; init; } = [];
    public double[] LocalVelocityMps { get; init; } = [];
    public double[] LocalAccelerationMps2 { get; init; } = [];
    public double[] LocalRollPitchYawRadians { get; init; } = [];
    public double[] WorldRollPitchYawRadians { get; init; } = [];
    public double[] TyreTemperatureC { get; init; } = [];
    public double[] TyreRemainingFraction { get; init; } = [];
    public int[] WheelContactMaterial { get; init; } = [];
    public double[] SuspensionCompressionFraction { get; init; } = [];
    public double[] WheelLinearSpeedMps { get; init; } = [];

    /// <summary>
    /// This needs a finite length above zero and a finite position within 0 to 1 inclusive. A NaN
    /// position fails IsFinite, and a zero length fails the positive check, so either one yields
    /// false.
    /// </summary>
    public bool HasTrackCoordinate =>
        double.IsFinite(TrackLengthMeters) && TrackLengthMeters > 0 &&
        float.IsFinite(NormalizedPosition) &&
        NormalizedPosition is >= 0f and <= 1f;

    /// <summary>
    /// The float position is widened to double before multiplying. For example, a position of 0.25
    /// on a 4000 m track gives 1000 m, and the result is null whenever HasTrackCoordinate is false.
    /// </summary>
    public double? NominalTrackCoordinateMeters =>
        HasTrackCoordinate ? NormalizedPosition * TrackLengthMeters : null;
}
