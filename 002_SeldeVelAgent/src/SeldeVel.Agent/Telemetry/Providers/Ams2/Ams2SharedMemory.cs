/*
 * Mirrors Automobilista 2's shared-memory page as managed structs so the marshaler can copy a raw
 * snapshot into `Ams2SharedMemory` in one call. `Ams2SharedMemory` embeds 64 `Ams2ParticipantInfo`
 * entries and many fixed-length arrays, and `Ams2SessionState` gives names to the raw
 * `mSessionState` value. Every field's position comes only from declaration order and natural
 * alignment. Adding, removing, resizing or reordering any field therefore moves every later field,
 * and the values read from the page become wrong.
 */
using System.Runtime.InteropServices;

namespace SeldeVel.Agent.Telemetry.Providers.Ams2;

// Automobilista 2's shared-memory page ($pcars2$, SharedMemory.h version 14), laid out field for field as
// the game writes it: natural alignment, 1-byte bools, 8-bit strings.

public enum Ams2SessionState : uint
{
    /// <summary>
    /// Zero is also what `default(Ams2SessionState)` gives, so a zeroed page reads as Invalid.
    /// </summary>
    Invalid = 0,
    Practice = 1,
    Test = 2,
    Qualify = 3,
    FormationLap = 4,
    Race = 5,
    /// <summary>
    /// The enum's underlying type is uint like `mSessionState`, so the raw field casts straight to
    /// it. Values above 6 have no name and come through as plain numbers.
    /// </summary>
    TimeAttack = 6,
}

/// <summary>
/// Sequential layout with default packing gives natural alignment. Each field starts at a multiple
/// of its own size: 1 for byte, 4 for float, int and uint.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Ams2ParticipantInfo
{
    /// <summary>
    /// A 1-byte flag, kept as a byte. A managed bool would marshal as 4 bytes and shift the fields
    /// after it.
    /// </summary>
    public byte mIsActive;
    /// <summary>
    /// A fixed 64-byte 8-bit string. The marshaler copies exactly 64 bytes whatever the name's
    /// length.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] mName;
    /// <summary>
    /// Traced offsets: mIsActive 0, mName 1–64, 3 padding bytes, then this array at 68–79. The
    /// fields after it fall at 80, 84, 88, 92 and 96, so each participant entry takes 100 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mWorldPosition;
    public float mCurrentLapDistance;
    public uint mRacePosition;
    public uint mLapsCompleted;
    public uint mCurrentLap;
    /// <summary>
    /// Signed, unlike the neighbouring counters, so negative values can come through unchanged.
    /// </summary>
    public int mCurrentSector;
}

/// <summary>
/// As with every struct here, the array fields are reference types. A `default(Ams2SharedMemory)`
/// holds nulls in them until the marshaler fills them from the page.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Ams2SharedMemory
{
    /// <summary>
    /// Sets the length of `mParticipantInfo` and of every per-participant array below. All of them
    /// must stay the same size for the later offsets to line up.
    /// </summary>
    public const int StoredParticipantsMax = 64;

    /// <summary>
    /// First field, at offset 0. The layout below is the one for the header version named above.
    /// </summary>
    public uint mVersion;
    public uint mBuildVersionNumber;
    public uint mGameState;
    /// <summary>
    /// Kept as a raw uint; `Ams2SessionState` gives names to its values.
    /// </summary>
    public uint mSessionState;
    public uint mRaceState;
    /// <summary>
    /// An index into `mParticipantInfo`, stored as a signed int.
    /// </summary>
    public int mViewedParticipantIndex;
    public int mNumParticipants;
    /// <summary>
    /// Always 64 entries of 100 bytes each (6,400 bytes), however many participants
    /// `mNumParticipants` reports.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public Ams2ParticipantInfo[] mParticipantInfo;
    public float mUnfilteredThrottle;
    public float mUnfilteredBrake;
    public float mUnfilteredSteering;
    public float mUnfilteredClutch;
    /// <summary>
    /// Single-car names are 64-byte 8-bit strings, the same width as `mName`.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] mCarName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] mCarClassName;
    public uint mLapsInEvent;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] mTrackLocation;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] mTrackVariation;
    public float mTrackLength;
    public int mNumSectors;
    /// <summary>
    /// A byte right before a float: 3 padding bytes follow, so `mBestLapTime` starts on the next
    /// 4-byte boundary.
    /// </summary>
    public byte mLapInvalidated;
    public float mBestLapTime;
    public float mLastLapTime;
    public float mCurrentTime;
    public float mSplitTimeAhead;
    public float mSplitTimeBehind;
    public float mSplitTime;
    public float mEventTimeRemaining;
    public float mPersonalFastestLapTime;
    public float mWorldFastestLapTime;
    public float mCurrentSector1Time;
    public float mCurrentSector2Time;
    public float mCurrentSector3Time;
    public float mFastestSector1Time;
    public float mFastestSector2Time;
    public float mFastestSector3Time;
    public float mPersonalFastestSector1Time;
    public float mPersonalFastestSector2Time;
    public float mPersonalFastestSector3Time;
    public float mWorldFastestSector1Time;
    public float mWorldFastestSector2Time;
    public float mWorldFastestSector3Time;
    public uint mHighestFlagColour;
    public uint mHighestFlagReason;
    public uint mPitMode;
    public uint mPitSchedule;
    public uint mCarFlags;
    public float mOilTempCelsius;
    public float mOilPressureKPa;
    public float mWaterTempCelsius;
    public float mWaterPressureKPa;
    public float mFuelPressureKPa;
    public float mFuelLevel;
    public float mFuelCapacity;
    public float mSpeed;
    public float mRpm;
    public float mMaxRPM;
    public float mBrake;
    public float mThrottle;
    public float mClutch;
    public float mSteering;
    public int mGear;
    public int mNumGears;
    public float mOdometerKM;
    /// <summary>
    /// Another 1-byte flag in front of a 4-byte field, so 3 padding bytes follow it.
    /// </summary>
    public byte mAntiLockActive;
    public int mLastOpponentCollisionIndex;
    public float mLastOpponentCollisionMagnitude;
    /// <summary>
    /// Same as `mAntiLockActive`: one byte, then 3 padding bytes before `mBoostAmount`.
    /// </summary>
    public byte mBoostActive;
    public float mBoostAmount;
    /// <summary>
    /// Three-component vectors, 12 bytes each. The marshaler needs exactly 3 elements.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mOrientation;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mLocalVelocity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mWorldVelocity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mAngularVelocity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mLocalAcceleration;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mWorldAcceleration;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mExtentsCentre;
    /// <summary>
    /// Four-element arrays hold one value per index 0 to 3, and every one of them must keep that
    /// count.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public uint[] mTyreFlags;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public uint[] mTerrain;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreY;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreRPS;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreSlipSpeed;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreGrip;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreHeightAboveGround;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreLateralStiffness;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreWear;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mBrakeDamage;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mSuspensionDamage;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mBrakeTempCelsius;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTreadTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreLayerTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreCarcassTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreRimTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreInternalAirTemp;
    public uint mCrashState;
    public float mAeroDamage;
    public float mEngineDamage;
    public float mAmbientTemperature;
    public float mTrackTemperature;
    public float mRainDensity;
    public float mWindSpeed;
    public float mWindDirectionX;
    public float mWindDirectionY;
    public float mCloudBrightness;
    public uint mSequenceNumber;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mWheelLocalPositionY;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mSuspensionTravel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mSuspensionVelocity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mAirPressure;
    public float mEngineSpeed;
    public float mEngineTorque;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public float[] mWings;
    public float mHandBrake;
    /// <summary>
    /// Per-participant arrays, one slot for each of the 64 participant slots, whatever
    /// `mNumParticipants` reports.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mCurrentSector1Times;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mCurrentSector2Times;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mCurrentSector3Times;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mFastestSector1Times;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mFastestSector2Times;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mFastestSector3Times;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mFastestLapTimes;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mLastLapTimes;
    /// <summary>
    /// One byte per participant. At 64 bytes this stays a multiple of 4, so the uint arrays after
    /// it need no padding.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public byte[] mLapsInvalidated;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public uint[] mRaceStates;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public uint[] mPitModes;
    /// <summary>
    /// Three floats per participant, flattened: participant i takes elements i*3 to i*3+2
    /// (participant 2 uses 6, 7 and 8).
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax * 3)] public float[] mOrientations;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public float[] mSpeeds;
    /// <summary>
    /// 64 participants × 64 bytes = 4,096 bytes. Participant i's car name starts at byte i*64 and
    /// is an 8-bit string like `mCarName`.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax * 64)] public byte[] mCarNames;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax * 64)] public byte[] mCarClassNames;
    public int mEnforcedPitStopLap;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] mTranslatedTrackLocation;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] mTranslatedTrackVariation;
    public float mBrakeBias;
    public float mTurboBoostPressure;
    /// <summary>
    /// 160 bytes, split into four fixed 40-byte entries, one per index 0 to 3.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4 * 40)] public byte[] mTyreCompound;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public uint[] mPitSchedules;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public uint[] mHighestFlagColours;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public uint[] mHighestFlagReasons;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = StoredParticipantsMax)] public uint[] mNationalities;
    public float mSnowDensity;
    public float mSessionDuration;
    public int mSessionAdditionalLaps;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTempLeft;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTempCenter;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTempRight;
    public uint mDrsState;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mRideHeight;
    public uint mJoyPad0;
    public uint mDPad;
    public int mAntiLockSetting;
    public int mTractionControlSetting;
    public int mErsDeploymentMode;
    /// <summary>
    /// One byte, then 3 padding bytes before `mClutchTemp`.
    /// </summary>
    public byte mErsAutoModeEnabled;
    public float mClutchTemp;
    public float mClutchWear;
    /// <summary>
    /// `mClutchOverheated` and `mClutchSlipping` take 2 bytes, so 2 padding bytes come before
    /// `mYellowFlagState`.
    /// </summary>
    public byte mClutchOverheated;
    public byte mClutchSlipping;
    public int mYellowFlagState;
    /// <summary>
    /// One byte, then 3 padding bytes before the last int.
    /// </summary>
    public byte mSessionIsPrivate;
    /// <summary>
    /// Last field of the layout. Nothing after it is read.
    /// </summary>
    public int mLaunchStage;
}
