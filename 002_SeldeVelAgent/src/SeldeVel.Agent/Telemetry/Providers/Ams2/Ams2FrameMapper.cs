/*
 * Converts one shared-memory snapshot into the shared TelemetryFrame record. Map looks up the
 * viewed participant once through GetViewed and reuses it for lap count, position, name, sector
 * index and world coordinates. When that participant is missing, those fields fall back to zero or
 * empty values. Small static helpers bounds-check array reads, so null or short arrays yield zeros
 * rather than exceptions, and they also convert units: metres per second to km/h, seconds to
 * milliseconds, and acceleration to g. BuildRivals adds one entry per other occupied participant
 * slot, and the class keeps no state between calls.
 */
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Utilities;

namespace SeldeVel.Agent.Telemetry.Providers.Ams2;

internal static class Ams2FrameMapper
{
    /// <summary>
    /// Standard gravity in m/s², used to turn the three local acceleration components into g; for
    /// example 19.62 m/s² laterally gives 2.0 g.
    /// </summary>
    private const float Gravity = 9.81f;

    /// <summary>
    /// The page is passed by in, so the large struct is not copied per call. The frame's Timestamp
    /// is the wall-clock time of mapping, not a value taken from the page.
    /// </summary>
    public static TelemetryFrame Map(in Ams2SharedMemory page)
    {
        // Null when the participant array is missing or the viewed index falls outside it; each
        // field read from it below then falls back to 0, an empty name, or the participant count
        // for Position.
        Ams2ParticipantInfo? viewed = GetViewed(page);
        float distance = viewed?.mCurrentLapDistance ?? 0.0f;
        float trackLength = page.mTrackLength;
        float[] pressures = Copy4(page.mAirPressure);
        float[] wings = page.mWings;
        // Read once because it feeds both TyreCompound and the wet-session test.
        string compound = ReadCompound(page.mTyreCompound);
        // Speeds are multiplied by 3.6, so 50 m/s becomes 180 km/h, and fuel level is scaled by
        // capacity, so 0.25 of 100 L gives 25 L. NormalizedCarPosition divides lap distance by
        // track length and clamps to 0..1 (1500 of 5000 m gives 0.3); it is 0 when the length is
        // 0.1 or less. SectorCount keeps 2 or 3, falling back to 3 below two, so 4 and 1 both give
        // 3. Sector times prefer the page value and fall back to the per-participant array at the
        // viewed index.
        return new TelemetryFrame
        {
            SimulatorId = SimulatorId.AMS2,
            SpeedKmh = page.mSpeed * 3.6f,
            Rpm = page.mRpm,
            MaxRpm = page.mMaxRPM,
            Gear = page.mGear,
            FuelLiters = page.mFuelLevel * page.mFuelCapacity,
            MaxFuelLiters = page.mFuelCapacity,
            Throttle = page.mThrottle,
            Brake = page.mBrake,
            Clutch = page.mClutch,
            SteeringAngle = page.mSteering,
            AccGLateral = Component(page.mLocalAcceleration, 0) / Gravity,
            AccGVertical = Component(page.mLocalAcceleration, 1) / Gravity,
            AccGFrontal = Component(page.mLocalAcceleration, 2) / Gravity,
            LocalVelocityX = Component(page.mLocalVelocity, 0),
            LocalVelocityY = Component(page.mLocalVelocity, 1),
            LocalVelocityZ = Component(page.mLocalVelocity, 2),
            VelocityX = Component(page.mWorldVelocity, 0),
            VelocityY = Component(page.mWorldVelocity, 1),
            VelocityZ = Component(page.mWorldVelocity, 2),
            LocalAngularVelX = Component(page.mAngularVelocity, 0),
            LocalAngularVelY = Component(page.mAngularVelocity, 1),
            LocalAngularVelZ = Component(page.mAngularVelocity, 2),
            TyreTemps = Copy4(page.mTyreTemp),
            TyreTempInner = Copy4(page.mTyreTempLeft),
            TyreTempMiddle = Copy4(page.mTyreTempCenter),
            TyreTempOuter = Copy4(page.mTyreTempRight),
            TyrePressures = pressures,
            TyreWear = Copy4(page.mTyreWear),
            WheelAngularSpeed = Copy4(page.mTyreRPS),
            SuspensionTravel = Copy4(page.mSuspensionTravel),
            BrakeTemp = Copy4(page.mBrakeTempCelsius),
            Heading = Component(page.mOrientation, 1),
            Pitch = Component(page.mOrientation, 0),
            Roll = Component(page.mOrientation, 2),
            RideHeight = CopyRideHeight(page.mRideHeight),
            CgHeight = Average(page.mRideHeight) / 100.0f,
            Tc = GarageSetting(page.mTractionControlSetting),
            Abs = GarageSetting(page.mAntiLockSetting),
            TcActive = (page.mCarFlags & 0x40u) != 0u,
            AbsActive = page.mAntiLockActive != 0,
            DrsAvailable = (page.mDrsState & 0x08u) != 0u,
            DrsEnabled = (page.mDrsState & 0x10u) != 0u,
            DrsInstalled = (page.mDrsState & 0x01u) != 0u,
            Drs = (page.mDrsState & 0x10u) != 0u ? 1.0f : 0.0f,
            TurboBoost = NormalizeTurbo(page.mTurboBoostPressure),
            KersCharge = page.mBoostAmount <= 0.0f ? 0.0f : page.mBoostAmount / 100.0f,
            KersInput = page.mBoostActive != 0 ? 1.0f : 0.0f,
            ErsPowerLevel = page.mErsDeploymentMode,
            ErsIsCharging = page.mErsAutoModeEnabled != 0 && page.mErsDeploymentMode > 0,
            BrakeBias = page.mBrakeBias,
            FrontWing = Component(wings, 0),
            RearWing = Component(wings, 1),
            AirTemp = page.mAmbientTemperature,
            RoadTemp = page.mTrackTemperature,
            RainDensity = Math.Max(page.mRainDensity, page.mSnowDensity),
            AirDensity = page.mWindSpeed,
            Ballast = page.mCloudBrightness,
            CarDamage = BuildDamage(page),
            TyreSlip = Copy4(page.mTyreSlipSpeed),
            AidFuelRate = page.mAmbientTemperature,
            AidTyreRate = page.mTrackTemperature,
            AidMechanicalDamage = GarageSetting(page.mAntiLockSetting),
            AidStabilityControl = GarageSetting(page.mTractionControlSetting),
            AidTyreBlankets = IsWetSession(page, compound),
            AidAutoClutch = (page.mDrsState & 0x01u) != 0u,
            AidAutoBlip = page.mSnowDensity > 0.02f,
            LapCount = viewed.HasValue ? (int)viewed.Value.mLapsCompleted : 0,
            CompletedLaps = viewed.HasValue ? (int)viewed.Value.mLapsCompleted : 0,
            CurrentLapTimeMs = SecondsToMs(page.mCurrentTime),
            LastLapTimeMs = SecondsToMs(page.mLastLapTime),
            BestLapTimeMs = SecondsToMs(page.mBestLapTime),
            LastSectorTimeMs = 0,
            Sector1TimeMs = SecondsToMs(FirstPositive(page.mCurrentSector1Time, Component(page.mCurrentSector1Times, page.mViewedParticipantIndex))),
            Sector2TimeMs = SecondsToMs(FirstPositive(page.mCurrentSector2Time, Component(page.mCurrentSector2Times, page.mViewedParticipantIndex))),
            Sector3TimeMs = SecondsToMs(FirstPositive(page.mCurrentSector3Time, Component(page.mCurrentSector3Times, page.mViewedParticipantIndex))),
            TrackName = BuildTrackName(page),
            CarModel = TextEncodingHelper.ReadNullTerminatedUtf8(page.mCarName),
            Position = viewed.HasValue ? (int)viewed.Value.mRacePosition : page.mNumParticipants,
            NumberOfCars = page.mNumParticipants < 0 ? 0 : page.mNumParticipants,
            NumberOfLaps = (int)page.mLapsInEvent,
            AdditionalLaps = page.mSessionAdditionalLaps,
            ScheduledSessionMinutes = SessionProgram.SecondsToMinutes(page.mSessionDuration),
            SessionTimeLeft = page.mEventTimeRemaining < 0.0f ? 0.0f : page.mEventTimeRemaining / 1000.0f,
            DistanceTraveled = distance,
            DistanceIsLapSpline = true,
            NormalizedCarPosition = trackLength > 0.1f ? Math.Clamp(distance / trackLength, 0.0f, 1.0f) : 0.0f,
            CarWorldX = viewed.HasValue ? Component(viewed.Value.mWorldPosition, 0) : 0.0f,
            CarWorldY = viewed.HasValue ? Component(viewed.Value.mWorldPosition, 1) : 0.0f,
            CarWorldZ = viewed.HasValue ? Component(viewed.Value.mWorldPosition, 2) : 0.0f,
            CurrentSectorIndex = viewed.HasValue ? Math.Max(0, viewed.Value.mCurrentSector) : 0,
            SectorCount = page.mNumSectors >= 2 ? Math.Clamp(page.mNumSectors, 2, 3) : 3,
            TyreCompound = compound,
            Flag = (int)page.mHighestFlagColour,
            PlayerCarID = page.mViewedParticipantIndex,
            NumberOfTyresOut = CountTyresOut(page.mTyreFlags),
            IsInPit = IsInPit(page.mPitMode),
            IsInPitLine = IsInPitLine(page.mPitMode),
            PitLimiterOn = (page.mCarFlags & 0x08u) != 0u,
            IsValidLap = page.mLapInvalidated == 0,
            SessionType = MapSessionType(page.mSessionState),
            PlayerName = viewed.HasValue ? TextEncodingHelper.ReadNullTerminatedUtf8(viewed.Value.mName) : string.Empty,
            Rivals = BuildRivals(page),
            Timestamp = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Returns the viewed participant's struct by value, or null, so callers can tell a missing
    /// participant from one whose fields are all zero.
    /// </summary>
    private static Ams2ParticipantInfo? GetViewed(in Ams2SharedMemory page)
    {
        Ams2ParticipantInfo[]? participants = page.mParticipantInfo;
        if (participants == null || participants.Length == 0)
        {
            return null;
        }

        int viewedIndex = page.mViewedParticipantIndex;
        // A negative index, or one at or past the array length, yields null instead of throwing.
        if (viewedIndex < 0 || viewedIndex >= participants.Length)
        {
            return null;
        }

        return participants[viewedIndex];
    }

    /// <summary>
    /// Returns one entry per other participant slot that shows any sign of occupancy, and an empty
    /// list rather than null when the participant array is missing.
    /// </summary>
    private static List<RivalEntry> BuildRivals(in Ams2SharedMemory page)
    {
        List<RivalEntry> rivals = [];
        Ams2ParticipantInfo[]? participants = page.mParticipantInfo;
        if (participants == null)
        {
            return rivals;
        }

        int viewedIndex = page.mViewedParticipantIndex;
        // At most 64 slots are scanned, and fewer when the page reports a positive participant
        // count; for example 80 array slots with a count of 12 scan indices 0 to 11, while a count
        // of zero or below leaves only the 64 cap.
        int count = Math.Min(participants.Length, 64);
        if (page.mNumParticipants > 0)
        {
            count = Math.Min(count, page.mNumParticipants);
        }

        for (int i = 0; i < count; i++)
        {
            // The viewed participant is described by the frame itself, so it is left out of the
            // rival list.
            if (i == viewedIndex)
            {
                continue;
            }

            Ams2ParticipantInfo participant = participants[i];
            int lastLap = SecondsToMs(Component(page.mLastLapTimes, i));
            int bestLap = SecondsToMs(Component(page.mFastestLapTimes, i));
            string name = TextEncodingHelper.ReadNullTerminatedUtf8(participant.mName);
            bool hasActivity = !string.IsNullOrWhiteSpace(name);
            // A slot is dropped only when all four signs are absent: inactive, no last lap, no
            // best lap and a blank name, so an inactive car that still has a time or a name is
            // kept.
            if (participant.mIsActive == 0 && lastLap <= 0 && bestLap <= 0 && !hasActivity)
            {
                continue;
            }

            // CarIndex and CarId are both the slot index, and per-car arrays such as lap times,
            // speeds, sector times and car names are read at that same index.
            rivals.Add(new RivalEntry
            {
                CarIndex = i,
                CarId = i,
                LeaderboardPosition = (int)participant.mRacePosition,
                WorldX = Component(participant.mWorldPosition, 0),
                WorldY = Component(participant.mWorldPosition, 1),
                WorldZ = Component(participant.mWorldPosition, 2),
                LapDistanceMeters = participant.mCurrentLapDistance,
                Name = name,
                CarModel = ReadAnsiSlot(page.mCarNames, i, 64),
                IsPlayer = false,
                LastLapTimeMs = lastLap,
                BestLapTimeMs = bestLap,
                BestSector1Ms = SecondsToMs(Component(page.mFastestSector1Times, i)),
                BestSector2Ms = SecondsToMs(Component(page.mFastestSector2Times, i)),
                BestSector3Ms = SecondsToMs(Component(page.mFastestSector3Times, i)),
                LapsCompleted = (int)participant.mLapsCompleted,
                SpeedKmh = Component(page.mSpeeds, i) * 3.6f,
                IsLapInvalidated = IsInvalidated(page.mLapsInvalidated, i),
            });
        }

        return rivals;
    }

    /// <summary>
    /// Any non-zero byte counts as invalidated; a null array or an out-of-range index reads as not
    /// invalidated.
    /// </summary>
    private static bool IsInvalidated(byte[]? flags, int index)
    {
        return flags != null && index >= 0 && index < flags.Length && flags[index] != 0;
    }

    /// <summary>
    /// Prefers the translated location and variation over the raw ones, then joins them as
    /// "location (variation)". The variation is dropped when blank or already contained in the
    /// location (ignoring case), and returned alone when the location is blank; "Harbour Circuit"
    /// with "Short" gives "Harbour Circuit (Short)".
    /// </summary>
    private static string BuildTrackName(in Ams2SharedMemory page)
    {
        string location = FirstNonEmpty(
            TextEncodingHelper.ReadNullTerminatedUtf8(page.mTranslatedTrackLocation),
            TextEncodingHelper.ReadNullTerminatedUtf8(page.mTrackLocation));
        string variation = FirstNonEmpty(
            TextEncodingHelper.ReadNullTerminatedUtf8(page.mTranslatedTrackVariation),
            TextEncodingHelper.ReadNullTerminatedUtf8(page.mTrackVariation));
        if (string.IsNullOrWhiteSpace(location))
        {
            return variation;
        }

        return string.IsNullOrWhiteSpace(variation) || location.Contains(variation, StringComparison.OrdinalIgnoreCase)
            ? location
            : $"{location} ({variation})";
    }

    /// <summary>
    /// The raw value is cast to the session enum; any value without a listed case, including one
    /// outside the enum, maps to an empty string.
    /// </summary>
    private static string MapSessionType(uint session)
        => (Ams2SessionState)session switch
        {
            Ams2SessionState.Practice => "Practice",
            Ams2SessionState.Test => "Test",
            Ams2SessionState.Qualify => "Qualifying",
            Ams2SessionState.FormationLap => "Formation",
            Ams2SessionState.Race => "Race",
            Ams2SessionState.TimeAttack => "Time Attack",
            _ => string.Empty,
        };

    /// <summary>
    /// Pit mode values 2 and 4 count as in the pit and 1, 3 and 5 as in the pit lane; every other
    /// value, including 0, is neither.
    /// </summary>
    private static bool IsInPit(uint mode) => mode is 2u or 4u;
    private static bool IsInPitLine(uint mode) => mode is 1u or 3u or 5u;
    /// <summary>
    /// Negative seconds become 0, others round to the nearest millisecond, so 83.4567 s gives 83457
    /// ms.
    /// </summary>
    private static int SecondsToMs(float seconds) => seconds < 0.0f ? 0 : (int)Math.Round(seconds * 1000.0f);
    /// <summary>
    /// Always returns a new four-element array: shorter sources are zero-padded, longer ones
    /// truncated, and null gives four zeros.
    /// </summary>
    private static float[] Copy4(float[] source) { var result = new float[4]; if (source != null) { Array.Copy(source, result, Math.Min(source.Length, 4)); } return result; }
    /// <summary>
    /// Returns 0 for a null array or an out-of-range index, which lets Map read per-participant
    /// arrays at the viewed index without checking it first.
    /// </summary>
    private static float Component(float[] values, int index) => values != null && index >= 0 && index < values.Length ? values[index] : 0.0f;
    private static string ReadCompound(byte[] raw) => TextEncodingHelper.ReadNullTerminatedUtf8(raw, 0, 40);
    /// <summary>
    /// Reads one participant's fixed-width slot from a packed byte array; index 3 with 64-byte
    /// slots starts at byte 192.
    /// </summary>
    private static string ReadAnsiSlot(byte[] raw, int index, int slotLen) => TextEncodingHelper.ReadNullTerminatedUtf8(raw, index * slotLen, slotLen);
    /// <summary>
    /// Returns the trimmed preferred string, else the trimmed fallback, else empty when both are
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(string preferred, string fallback) => !string.IsNullOrWhiteSpace(preferred) ? preferred.Trim() : (!string.IsNullOrWhiteSpace(fallback) ? fallback.Trim() : string.Empty);
    /// <summary>
    /// Every negative value collapses to -1, while zero and positive values pass through unchanged
    /// as floats.
    /// </summary>
    private static float GarageSetting(int value) => value < 0 ? -1.0f : value;

    /// <summary>
    /// Values at or below 0.001 count as absent, so FirstPositive(0, 31.2) gives 31.2 and
    /// FirstPositive(0, 0.0005) gives 0.
    /// </summary>
    private static float FirstPositive(float preferred, float fallback)
    {
        if (preferred > 0.001f)
        {
            return preferred;
        }

        return fallback > 0.001f ? fallback : 0.0f;
    }

    /// <summary>
    /// Values above 20 are divided by 100000, so 150000 becomes 1.5; values from 0 to 20 pass
    /// through and negatives become -1.
    /// </summary>
    private static float NormalizeTurbo(float pressure)
    {
        if (pressure < 0.0f)
        {
            return -1.0f;
        }

        if (pressure > 20.0f)
        {
            return pressure / 100000.0f;
        }

        return pressure;
    }

    /// <summary>
    /// True when rain or snow density exceeds 0.02, or when the compound name matches one of the
    /// wet keywords.
    /// </summary>
    private static bool IsWetSession(in Ams2SharedMemory page, string compound)
        => page.mRainDensity > 0.02f
            || page.mSnowDensity > 0.02f
            || LooksWetCompound(compound);

    /// <summary>
    /// Case-insensitive substring test against a fixed list of English and Spanish words, so a
    /// compound named "Soft Wet" matches and a blank name never does.
    /// </summary>
    private static bool LooksWetCompound(string compound)
    {
        if (string.IsNullOrWhiteSpace(compound))
        {
            return false;
        }

        string value = compound.Trim();
        return value.Contains("wet", StringComparison.OrdinalIgnoreCase)
            || value.Contains("rain", StringComparison.OrdinalIgnoreCase)
            || value.Contains("lluvia", StringComparison.OrdinalIgnoreCase)
            || value.Contains("intermedio", StringComparison.OrdinalIgnoreCase)
            || value.Contains("intermediate", StringComparison.OrdinalIgnoreCase)
            || value.Contains("monsoon", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns five values in this fixed order: aero damage, engine damage, average brake damage,
    /// average suspension damage, then 1 when the crash state is positive and 0 otherwise.
    /// </summary>
    private static float[] BuildDamage(in Ams2SharedMemory page)
    {
        return
        [
            page.mAeroDamage,
            page.mEngineDamage,
            Average(page.mBrakeDamage),
            Average(page.mSuspensionDamage),
            page.mCrashState > 0 ? 1.0f : 0.0f,
        ];
    }

    /// <summary>
    /// Averages only the first four entries, so [0.2, 0.4, 0.6, 0.8, 9] gives 0.5; null or empty
    /// input returns 0 instead of dividing by zero.
    /// </summary>
    private static float Average(float[] values)
    {
        if (values == null || values.Length == 0)
        {
            return 0.0f;
        }

        float total = 0.0f;
        int count = Math.Min(values.Length, 4);
        for (int i = 0; i < count; i++)
        {
            total += values[i];
        }

        return total / count;
    }

    /// <summary>
    /// Keeps only elements 0 and 2, giving a two-element array with 0 for any missing entry.
    /// </summary>
    private static float[] CopyRideHeight(float[] source)
    {
        return [Component(source, 0), Component(source, 2)];
    }

    /// <summary>
    /// Counts, among the first four entries, those whose 0x04 bit is clear; a null array gives 0
    /// and a shorter array counts only the entries it has.
    /// </summary>
    private static int CountTyresOut(uint[] flags)
    {
        if (flags == null)
        {
            return 0;
        }

        int count = 0;
        int len = Math.Min(flags.Length, 4);
        for (int i = 0; i < len; i++)
        {
            if ((flags[i] & 0x04u) == 0u)
            {
                count++;
            }
        }

        return count;
    }
}
