/*
 * Enums and structs that mirror the simulator's three shared-memory pages so that a mapped view
 * can be marshalled straight into them. Field order, types and sizes define every byte offset, so
 * inserting, removing or reordering a field shifts every field after it. The arrays and strings
 * are not blittable, so the marshaller allocates new managed arrays and strings on each read. A
 * default-constructed struct has null arrays and strings.
 */
using System.Runtime.InteropServices;

namespace SeldeVel.Agent.Telemetry.Providers.Ac;

// Assetto Corsa's shared-memory pages (Local\acpmf_physics, Local\acpmf_graphics, Local\acpmf_static),
// laid out field for field as the game writes them: 4-byte packing, UTF-16 strings.

public enum AcStatus
{
    /// <summary>
    /// Enum values are int-backed, so Status and Session each take four bytes in the graphics page,
    /// like the int fields around them.
    /// </summary>
    Off = 0,
    Replay = 1,
    Live = 2,
    Pause = 3,
}

public enum AcSessionType
{
    /// <summary>
    /// Unknown is -1, so a zeroed page reads as Practice, not Unknown.
    /// </summary>
    Unknown = -1,
    Practice = 0,
    Qualifying = 1,
    Race = 2,
    Hotlap = 3,
    TimeAttack = 4,
    Drift = 5,
    Drag = 6,
}

/// <summary>
/// Every field is four bytes or an array of four-byte elements, so no padding arises in this page.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SPageFilePhysics
{
    public int PacketId;
    public float Gas;
    public float Brake;
    public float Fuel;
    public int Gear;
    public int Rpms;
    public float SteerAngle;
    public float SpeedKmh;
    /// <summary>
    /// ByValArray copies exactly SizeConst elements inline. Writing the struct back to memory
    /// requires each array to have at least that length.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] Velocity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] AccG;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelSlip;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelLoad;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelsPressure;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelAngularSpeed;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreWear;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreDirtyLevel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreCoreTemperature;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] CamberRAD;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionTravel;
    public float Drs;
    public float Tc;
    public float Heading;
    public float Pitch;
    public float Roll;
    public float CgHeight;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public float[] CarDamage;
    public int NumberOfTyresOut;
    public int PitLimiterOn;
    public float Abs;
    public float KersCharge;
    public float KersInput;
    public int AutoShifterOn;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public float[] RideHeight;
    public float TurboBoost;
    public float Ballast;
    public float AirDensity;
    public float AirTemp;
    public float RoadTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalAngularVelocity;
    public float FinalFF;
    public float PerformanceMeter;
    public int EngineBrake;
    public int ErsRecoveryLevel;
    public int ErsPowerLevel;
    public int ErsHeatCharging;
    public int ErsisCharging;
    public float KersCurrentKJ;
    public int DrsAvailable;
    public int DrsEnabled;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakeTemp;
    public float Clutch;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempI;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempM;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempO;
    public int IsAIControlled;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactPoint;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactNormal;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactHeading;
    public float BrakeBias;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalVelocity;
}

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SPageFileGraphics
{
    public int PacketId;
    public AcStatus Status;
    public AcSessionType Session;
    /// <summary>
    /// ByValTStr with CharSet.Unicode reserves SizeConst UTF-16 characters (here 30 bytes). The
    /// marshaller reserves the last one for the terminator, so at most 14 characters come through.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string CurrentTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string LastTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string BestTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string Split;
    /// <summary>
    /// The header ints and enums take 12 bytes and the four strings take 120, so this int sits at
    /// offset 132, which is already four-byte aligned and needs no padding.
    /// </summary>
    public int CompletedLaps;
    public int Position;
    public int iCurrentTime;
    public int iLastTime;
    public int iBestTime;
    public float SessionTimeLeft;
    public float DistanceTraveled;
    public int IsInPit;
    public int CurrentSectorIndex;
    public int LastSectorTime;
    public int NumberOfLaps;
    /// <summary>
    /// Starting at offset 176, 33 characters take 66 bytes and end at 242. Pack = 4 then adds 2
    /// bytes of padding, so the next float sits at 244.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TyreCompound;
    public float ReplayTimeMultiplier;
    public float NormalizedCarPosition;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] CarCoordinates;
    public float PenaltyTime;
    public int Flag;
    public int IdealLineOn;
    public int IsInPitLane;
    public float SurfaceGrip;
    public int MandatoryPitDone;
    public float WindSpeed;
    public float WindDirection;

    // The grid the page carries after the single-car fields: only as far as the game wrote it.
    public int ActiveCars;
    /// <summary>
    /// 180 is three times CarID's 60 slots: three floats for each slot.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 180)] public float[] CarCoordinatesFlat;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public int[] CarID;
    public int PlayerCarID;
}

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SPageFileStatic
{
    /// <summary>
    /// The two version strings take 60 bytes. After two ints, the five 33-character strings span
    /// offsets 68 to 398, so SectorCount is padded to offset 400.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string SmVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string AcVersion;
    public int NumberOfSessions;
    public int NumCars;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string CarModel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string Track;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerSurname;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerNick;
    public int SectorCount;
    public float MaxTorque;
    public float MaxPower;
    public int MaxRpm;
    public float MaxFuel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionMaxTravel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreRadius;
    public float MaxTurboBoost;
    /// <summary>
    /// These still occupy four bytes each. Dropping them would misplace every later static field.
    /// </summary>
    public float Deprecated1;
    public float Deprecated2;
    public int PenaltiesEnabled;
    public float AidFuelRate;
    public float AidTireRate;
    public float AidMechanicalDamage;
    public int AidAllowTyreBlankets;
    public float AidStabilityControl;
    public int AidAutoClutch;
    public int AidAutoBlip;
    public int HasDRS;
    public int HasERS;
    public int HasKERS;
    public float KersMaxJ;
    public int EngineBrakeSettingsCount;
    public int ErsPowerControllerCount;
    public float TrackSPlineLength;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TrackConfiguration;
    public float ErsMaxJ;
    public int IsTimedRace;
    public int HasExtraLap;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string CarSkin;
    public int ReversedGridPositions;
    public int PitWindowStart;
    public int PitWindowEnd;
}
