/*
 * Declares the Le Mans Ultimate shared-memory object as nested marshalable structs, with
 * `LmuObjectOut` as the root the provider reads. `LmuObjectOut` holds generic, path, scoring and
 * telemetry blocks in that order. The scoring and telemetry blocks each carry
 * `LmuScoringData.MaxVehicles` vehicle entries. Every struct uses `Pack = 4`, so no field is
 * aligned beyond 4 bytes. Inline arrays need exact `SizeConst` values, and bools need `U1`.
 * Changing any field's type, size or order moves every later offset and breaks the read.
 */
using System.Runtime.InteropServices;

namespace SeldeVel.Agent.Telemetry.Providers.Lmu;

// Le Mans Ultimate's shared-memory object (LMU_Data), laid out as the game's SharedMemoryInterface declares
// it: the rFactor 2 InternalsPlugin V01 structures (4-byte packing, 8-byte pointers) with LMU's additions.

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuVect3
{
    /// <summary>
    /// Three doubles, 24 bytes. Under `Pack = 4` it can start on any 4-byte boundary.
    /// </summary>
    public double X;
    public double Y;
    public double Z;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuWheel
{
    public double SuspensionDeflection;
    public double RideHeight;
    public double SuspForce;
    public double BrakeTemp;
    public double BrakePressure;
    public double Rotation;
    public double LateralPatchVel;
    public double LongitudinalPatchVel;
    public double LateralGroundVel;
    public double LongitudinalGroundVel;
    public double Camber;
    public double LateralForce;
    public double LongitudinalForce;
    public double TireLoad;
    public double GripFract;
    public double Pressure;
    /// <summary>
    /// Exactly three values, copied inline.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public double[] Temperature;
    public double Wear;
    /// <summary>
    /// 16 inline bytes of name text.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TerrainName;
    /// <summary>
    /// `SurfaceType`, `Flat`, `Detached` and `StaticUndeflectedRadius` take 4 bytes together, so
    /// the double after them needs no padding.
    /// </summary>
    public byte SurfaceType;
    /// <summary>
    /// `U1` makes the bool one byte. The default bool marshaling would take 4 and shift every later
    /// field.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)] public bool Flat;
    [MarshalAs(UnmanagedType.U1)] public bool Detached;
    public byte StaticUndeflectedRadius;
    public double VerticalTireDeflection;
    public double WheelYLocation;
    public double Toe;
    public double TireCarcassTemperature;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public double[] TireInnerLayerTemperature;
    public float OptimalTemp;
    public byte CompoundIndex;
    public byte CompoundType;
    /// <summary>
    /// Keeps the struct at its full size, so each entry in `LmuVehicleTelemetry.Wheels` lands at
    /// the right stride.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] Expansion;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuVehicleTelemetry
{
    /// <summary>
    /// With `Pack = 4`, `DeltaTime` starts at offset 4, right after this int, not at 8 as natural
    /// double alignment would place it.
    /// </summary>
    public int Id;
    public double DeltaTime;
    public double ElapsedTime;
    public int LapNumber;
    public double LapStartEt;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] VehicleName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TrackName;
    public LmuVect3 Pos;
    public LmuVect3 LocalVel;
    public LmuVect3 LocalAccel;
    /// <summary>
    /// Three `LmuVect3` values inline, 72 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public LmuVect3[] Ori;
    public LmuVect3 LocalRot;
    public LmuVect3 LocalRotAccel;
    public int Gear;
    public double EngineRpm;
    public double EngineWaterTemp;
    public double EngineOilTemp;
    public double ClutchRpm;
    public double UnfilteredThrottle;
    public double UnfilteredBrake;
    public double UnfilteredSteering;
    public double UnfilteredClutch;
    public double FilteredThrottle;
    public double FilteredBrake;
    public double FilteredSteering;
    public double FilteredClutch;
    public double SteeringShaftTorque;
    public double Front3rdDeflection;
    public double Rear3rdDeflection;
    public double FrontWingHeight;
    public double FrontRideHeight;
    public double RearRideHeight;
    public double Drag;
    public double FrontDownforce;
    public double RearDownforce;
    public double Fuel;
    public double EngineMaxRpm;
    /// <summary>
    /// Four 1-byte fields, then the 8-byte `DentSeverity` array, keep the next double on a 4-byte
    /// boundary.
    /// </summary>
    public byte ScheduledStops;
    [MarshalAs(UnmanagedType.U1)] public bool Overheating;
    [MarshalAs(UnmanagedType.U1)] public bool Detached;
    [MarshalAs(UnmanagedType.U1)] public bool Headlights;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] DentSeverity;
    public double LastImpactEt;
    public double LastImpactMagnitude;
    public LmuVect3 LastImpactPos;
    public double EngineTorque;
    public int CurrentSector;
    public byte SpeedLimiter;
    public byte MaxGears;
    public byte FrontTireCompoundIndex;
    public byte RearTireCompoundIndex;
    public double FuelCapacity;
    /// <summary>
    /// From here to `Unused` the bytes add up to 4 + 18 + 18 + 2 + 2 = 44, a multiple of 4, so
    /// `VisualSteeringWheelRange` needs no padding.
    /// </summary>
    public byte FrontFlapActivated;
    public byte RearFlapActivated;
    public byte RearFlapLegalStatus;
    public byte IgnitionStarter;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] FrontTireCompoundName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] RearTireCompoundName;
    public byte SpeedLimiterAvailable;
    public byte AntiStallActivated;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] Unused;
    public float VisualSteeringWheelRange;
    public double RearBrakeBias;
    public double TurboBoostPressure;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] PhysicsToGraphicsOffset;
    public float PhysicalSteeringWheelRange;
    public double DeltaBest;
    public double BatteryChargeFraction;
    public double ElectricBoostMotorTorque;
    public double ElectricBoostMotorRpm;
    public double ElectricBoostMotorTemperature;
    public double ElectricBoostWaterTemperature;
    /// <summary>
    /// `ElectricBoostMotorState` through `TrackLimitsSteps` take 24 bytes, so `VirtualEnergy`
    /// starts aligned.
    /// </summary>
    public byte ElectricBoostMotorState;
    [MarshalAs(UnmanagedType.U1)] public bool LapInvalidated;
    [MarshalAs(UnmanagedType.U1)] public bool AbsActive;
    [MarshalAs(UnmanagedType.U1)] public bool TcActive;
    [MarshalAs(UnmanagedType.U1)] public bool SpeedLimiterActive;
    public byte WiperState;
    public byte Tc;
    public byte TcMax;
    public byte TcSlip;
    public byte TcSlipMax;
    public byte TcCut;
    public byte TcCutMax;
    public byte Abs;
    public byte AbsMax;
    public byte MotorMap;
    public byte MotorMapMax;
    public byte Migration;
    public byte MigrationMax;
    public byte FrontAntiSway;
    public byte FrontAntiSwayMax;
    public byte RearAntiSway;
    public byte RearAntiSwayMax;
    public byte LiftAndCoastProgress;
    public byte TrackLimitsSteps;
    public float VirtualEnergy;
    public float StateOfCharge;
    public float Regen;
    /// <summary>
    /// `VehicleModel` (30) plus `Expansion` (34) make 64 bytes, so `Wheels` starts aligned.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)] public byte[] VehicleModel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 34)] public byte[] Expansion;
    /// <summary>
    /// Four inline `LmuWheel` structs, each marshaled in full.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public LmuWheel[] Wheels;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuScoringInfo
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TrackName;
    public int Session;
    /// <summary>
    /// With `Pack = 4`, this double follows the 64-byte name and the int at offset 68, with no
    /// padding. The provider compares it with the previous read to tell whether scoring has
    /// advanced.
    /// </summary>
    public double CurrentEt;
    public double EndEt;
    public int MaxLaps;
    public double LapDist;
    /// <summary>
    /// Held as ulong so the 8-byte pointer slot keeps its width.
    /// </summary>
    public ulong ResultsStream;
    public int NumVehicles;
    /// <summary>
    /// `GamePhase` through `InRealtime` take 8 bytes, with the 3-byte `SectorFlag` array counted
    /// inline.
    /// </summary>
    public byte GamePhase;
    public sbyte YellowFlagState;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public sbyte[] SectorFlag;
    public byte StartLight;
    public byte NumRedLights;
    [MarshalAs(UnmanagedType.U1)] public bool InRealtime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] PlayerName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] PlrFileName;
    public double DarkCloud;
    public double Raining;
    public double AmbientTemp;
    public double TrackTemp;
    public LmuVect3 Wind;
    public double MinPathWetness;
    public double MaxPathWetness;
    public byte GameMode;
    [MarshalAs(UnmanagedType.U1)] public bool IsPasswordProtected;
    /// <summary>
    /// `GameMode` and `IsPasswordProtected` take 2 bytes, so this ushort finishes a 4-byte group.
    /// </summary>
    public ushort ServerPort;
    public uint ServerPublicIp;
    public int MaxPlayers;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] ServerName;
    public float StartEt;
    public double AvgPathWetness;
    public float SessionTimeRemaining;
    /// <summary>
    /// Inline bytes that keep `VehiclePointer` and every later field at their offsets.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 196)] public byte[] Expansion;
    /// <summary>
    /// Another 8-byte pointer slot, held as ulong.
    /// </summary>
    public ulong VehiclePointer;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuVehicleScoring
{
    public int Id;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] DriverName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] VehicleName;
    /// <summary>
    /// `TotalLaps`, `Sector` and `FinishStatus` take 4 bytes, so `LapDist` starts at offset 104 (4
    /// + 32 + 64 + 4).
    /// </summary>
    public short TotalLaps;
    public sbyte Sector;
    public sbyte FinishStatus;
    public double LapDist;
    public double PathLateral;
    public double TrackEdge;
    public double BestSector1;
    public double BestSector2;
    public double BestLapTime;
    public double LastSector1;
    public double LastSector2;
    public double LastLapTime;
    public double CurSector1;
    public double CurSector2;
    public short NumPitstops;
    public short NumPenalties;
    /// <summary>
    /// `IsPlayer`, `Control`, `InPits` and `Place` make one 4-byte group after the two shorts.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)] public bool IsPlayer;
    public sbyte Control;
    [MarshalAs(UnmanagedType.U1)] public bool InPits;
    public byte Place;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] VehicleClass;
    public double TimeBehindNext;
    public int LapsBehindNext;
    public double TimeBehindLeader;
    public int LapsBehindLeader;
    public double LapStartEt;
    public LmuVect3 Pos;
    public LmuVect3 LocalVel;
    public LmuVect3 LocalAccel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public LmuVect3[] Ori;
    public LmuVect3 LocalRot;
    public LmuVect3 LocalRotAccel;
    /// <summary>
    /// Four single-byte fields, so the int `Qualification` needs no padding.
    /// </summary>
    public byte Headlights;
    public byte PitState;
    public byte ServerScored;
    public byte IndividualPhase;
    public int Qualification;
    public double TimeIntoLap;
    public double EstimatedLapTime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)] public byte[] PitGroup;
    /// <summary>
    /// `Flag` through `InGarageStall` fill another 4-byte group.
    /// </summary>
    public byte Flag;
    [MarshalAs(UnmanagedType.U1)] public bool UnderYellow;
    public byte CountLapFlag;
    [MarshalAs(UnmanagedType.U1)] public bool InGarageStall;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] UpgradePack;
    public float PitLapDist;
    public float BestLapSector1;
    public float BestLapSector2;
    /// <summary>
    /// Under `Pack = 4`, this ulong only needs a 4-byte boundary.
    /// </summary>
    public ulong SteamId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] VehFilename;
    public short AttackMode;
    public byte FuelFraction;
    [MarshalAs(UnmanagedType.U1)] public bool DrsState;
    /// <summary>
    /// Trailing bytes that set the struct's size, and with it the stride of the scoring `Vehicles`
    /// array.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Expansion;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuGeneric
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] Events;
    public int GameVersion;
    public float FfbTorque;
    /// <summary>
    /// An 8-byte slot held as ulong.
    /// </summary>
    public ulong AppWindow;
    public uint Width;
    public uint Height;
    public uint RefreshRate;
    public uint Windowed;
    /// <summary>
    /// `OptionsLocation` plus the 31-byte `OptionsPage` make 32 bytes.
    /// </summary>
    public byte OptionsLocation;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)] public byte[] OptionsPage;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 204)] public byte[] AppExpansion;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuPathData
{
    /// <summary>
    /// The provider reads this as UTF-8 up to the first NUL and passes it on as LMU's UserData
    /// directory.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)] public byte[] UserData;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)] public byte[] CustomVariables;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)] public byte[] StewardResults;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)] public byte[] PlayerProfile;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)] public byte[] PluginsFolder;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuScoringData
{
    /// <summary>
    /// Shared by the scoring and telemetry vehicle arrays, so index i is in range in both.
    /// </summary>
    public const int MaxVehicles = 104;

    public LmuScoringInfo ScoringInfo;
    public ulong ScoringStreamSize;
    /// <summary>
    /// Always 104 entries, however many `NumVehicles` reports.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxVehicles)] public LmuVehicleScoring[] Vehicles;
    /// <summary>
    /// 65,536 inline bytes copied on every read, along with both 104-entry vehicle arrays.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65536)] public byte[] ScoringStream;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuTelemetryData
{
    /// <summary>
    /// Three single-byte fields come first, so the marshaler inserts one padding byte before
    /// `Vehicles`, whose first field is an int.
    /// </summary>
    public byte ActiveVehicles;
    /// <summary>
    /// A byte index. The provider checks it against the 104-entry array length before using it.
    /// </summary>
    public byte PlayerVehicleIdx;
    [MarshalAs(UnmanagedType.U1)] public bool PlayerHasVehicle;
    /// <summary>
    /// Always 104 entries. The player's entry is chosen by `PlayerVehicleIdx`.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = LmuScoringData.MaxVehicles)] public LmuVehicleTelemetry[] Vehicles;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LmuObjectOut
{
    /// <summary>
    /// The mapping name the provider opens read-only.
    /// </summary>
    public const string MapName = "LMU_Data";

    /// <summary>
    /// Block order sets every block's offset: generic, then paths, scoring and telemetry.
    /// </summary>
    public LmuGeneric Generic;
    public LmuPathData Paths;
    public LmuScoringData Scoring;
    public LmuTelemetryData Telemetry;
}
