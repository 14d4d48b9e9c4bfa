/*
 * Turns one merged bundle of game datagrams into a TelemetryFrame for the player, together with a
 * list of rival entries for every other occupied seat. Each packet kind fills its own part of the
 * frame, and any kind not yet received leaves its fields untouched. Order matters: the session
 * block must run before the completed-lap count so the race distance is known, and history and
 * final classification run last so they can only raise lap counts or lower best times. Numeric
 * game IDs become display names through fixed lookup tables, and an unknown ID maps to an empty
 * string.
 */
using System;
using System.Collections.Generic;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.F1;

internal static class F1FrameMapper
{
    /// <summary>
    /// Track ID to display name. IDs missing from the table, such as 1 or 8, yield an empty
    /// TrackName through TrackName().
    /// </summary>
    private static readonly Dictionary<int, string> TrackNames = new()
    {
        [0] = "Melbourne", [2] = "Shanghai", [3] = "Sakhir (Bahrain)", [4] = "Catalunya",
        [5] = "Monaco", [6] = "Montreal", [7] = "Silverstone", [9] = "Hungaroring",
        [10] = "Spa", [11] = "Monza", [12] = "Singapore", [13] = "Suzuka",
        [14] = "Abu Dhabi", [15] = "Texas", [16] = "Brazil", [17] = "Austria",
        [19] = "Mexico", [20] = "Baku (Azerbaijan)", [26] = "Zandvoort", [27] = "Imola",
        [29] = "Jeddah", [30] = "Miami", [31] = "Las Vegas", [32] = "Losail",
        [39] = "Silverstone (Reverse)", [40] = "Austria (Reverse)", [41] = "Zandvoort (Reverse)",
        [42] = "Madrid",
    };

    /// <summary>
    /// Team ID to display name. When an ID is missing, CarModel falls back to the driver's name
    /// rather than an empty string.
    /// </summary>
    private static readonly Dictionary<int, string> TeamNames = new()
    {
        [0] = "Mercedes", [1] = "Ferrari", [2] = "Red Bull Racing", [3] = "Williams",
        [4] = "Aston Martin", [5] = "Alpine", [6] = "RB", [7] = "Haas",
        [8] = "McLaren", [9] = "Sauber", [41] = "F1 Generic", [104] = "F1 Custom Team",
    };

    // 2023 and older packet formats.
    private static readonly Dictionary<int, string> SessionTypesLegacy = new()
    {
        [1] = "Practice", [2] = "Practice", [3] = "Practice", [4] = "Practice",
        [5] = "Qualifying", [6] = "Qualifying", [7] = "Qualifying", [8] = "Qualifying", [9] = "Qualifying",
        [10] = "Race", [11] = "Race", [12] = "Race",
        [13] = "Time Trial",
    };

    // 2024+ inserted the Sprint format.
    private static readonly Dictionary<int, string> SessionTypesModern = new()
    {
        [1] = "Practice", [2] = "Practice", [3] = "Practice", [4] = "Practice",
        [5] = "Qualifying", [6] = "Qualifying", [7] = "Qualifying", [8] = "Qualifying", [9] = "Qualifying",
        [10] = "Sprint Shootout", [11] = "Sprint Shootout", [12] = "Sprint Shootout", [13] = "Sprint Shootout", [14] = "Sprint Shootout",
        [15] = "Race", [16] = "Race", [17] = "Race",
        [18] = "Time Trial",
    };

    /// <summary>
    /// Keyed by CarStatus.ActualTyreCompound. An unmapped value leaves TyreCompound as an empty
    /// string.
    /// </summary>
    private static readonly Dictionary<int, string> TyreCompounds = new()
    {
        [7] = "Intermediate", [8] = "Wet",
        [16] = "C5", [17] = "C4", [18] = "C3", [19] = "C2", [20] = "C1", [21] = "C0", [22] = "C6",
    };

    /// <summary>
    /// Fills the frame block by block, one block per optional packet in the bundle, then derives
    /// the car count. PlayerCarIndex selects the player's history and final-classification entry.
    /// </summary>
    public static TelemetryFrame Map(SimulatorId simulatorId, F1UdpBundle bundle)
    {
        // Timestamp is the time of mapping, not the time the datagram arrived. For example, a
        // session UID of 12345 gives the instance ID "f1:12345".
        var frame = new TelemetryFrame
        {
            SimulatorId = simulatorId,
            // A session UID of 0 means none has been seen, so no instance tag.
            SessionInstanceId = bundle.SessionUid == 0 ? string.Empty : $"f1:{bundle.SessionUid}",
            Timestamp = DateTime.UtcNow,
            IsSeasonPack2026 = bundle.IsSeasonPack2026,
            PlayerCarID = bundle.PlayerCarIndex,
        };

        if (bundle.Telemetry is { } t)
        {
            frame.SpeedKmh = t.SpeedKmh;
            frame.Throttle = Clamp01(t.Throttle);
            frame.Brake = Clamp01(t.Brake);
            // Clutch arrives as a percentage, so 50 becomes 0.5, and anything outside 0 to 100
            // clamps to 0 or 1.
            frame.Clutch = Clamp01(t.ClutchPercent / 100f);
            frame.SteeringAngle = t.Steer;
            frame.Gear = t.Gear;
            frame.Rpm = t.EngineRpm;
            // The same DRS state is published twice, as a 1/0 float and as a bool.
            frame.Drs = t.DrsOpen ? 1f : 0f;
            frame.DrsEnabled = t.DrsOpen;

            // Wheel temps and pressures are published only when the packet carried them.
            if (t.HasWheelTemps)
            {
                frame.BrakeTemp = t.BrakeTempC;
                frame.TyreTemps = t.TyreSurfaceC;
                frame.TyreTempInner = t.TyreInnerC;
                frame.TyrePressures = t.TyrePressureBar;
                // The mask is OR-ed in so that bits set elsewhere in the frame are kept.
                frame.Published |=
                    LapChannelMask.BrakeTemp | LapChannelMask.TyreCore | LapChannelMask.TyreInner | LapChannelMask.TyrePressure;
            }
        }

        if (bundle.Lap is { } lap)
        {
            frame.CurrentLapTimeMs = (int)lap.CurrentLapTimeMs;
            frame.LastLapTimeMs = (int)lap.LastLapTimeMs;
            frame.Sector1TimeMs = lap.Sector1TimeMs;
            frame.Sector2TimeMs = lap.Sector2TimeMs;
            frame.CurrentSectorIndex = lap.SectorIndex;
            // LapCount is derived without the race-distance argument. CompletedLaps is derived
            // further down with that argument once the session is known.
            frame.LapCount = F1UdpPackets.CompletedLapsFrom(lap.CurrentLapNumber, lap.ResultStatus);
            frame.Position = lap.CarPosition;
            frame.IsValidLap = !lap.CurrentLapInvalid;
            frame.ResultStatus = lap.ResultStatus;
            // PitStatus: 1 = pitting, 2 = in the pit area.
            // Both count as being in the pitlane.
            frame.IsInPit = lap.PitStatus == 2;
            frame.IsInPitLine = lap.PitStatus is 1 or 2;
            frame.DistanceTraveled = lap.LapDistanceMetres;
            // This flag is set whenever lap data is present, telling consumers how to read
            // DistanceTraveled.
            frame.DistanceIsLapSpline = true;
        }

        if (bundle.Session is { } session)
        {
            frame.TrackName = TrackName(session.TrackId);
            // A negative ID gives an empty TrackId, while any ID missing from the name table still
            // produces a numeric TrackId. For example, 8 gives "8" here but an empty TrackName.
            frame.TrackId = session.TrackId < 0 ? string.Empty : session.TrackId.ToString();
            frame.SessionType = SessionTypeName(bundle.PacketFormat, session.SessionType);
            frame.NumberOfLaps = session.TotalLaps;
            frame.SessionTimeLeft = session.SessionTimeLeftSeconds;
            frame.AirTemp = session.AirTemperature;
            frame.RoadTemp = session.TrackTemperature;
            // Fixed at three whenever a Session packet has been seen.
            frame.SectorCount = 3;

            // Needs both lap and session data. The length check avoids dividing by zero before the
            // track length is known.
            if (bundle.Lap is { } timingLap && session.TrackLengthMetres > 0)
            {
                // For example, 2500 m into a 5000 m lap gives 0.5. Any distance below 0 or beyond
                // the length clamps to 0 or 1.
                frame.NormalizedCarPosition =
                    Math.Clamp(timingLap.LapDistanceMetres / session.TrackLengthMetres, 0f, 1f);
            }
        }

        if (bundle.Lap is { } lapStats)
        {
            // Runs after the session block so NumberOfLaps, which is set only when a Session
            // packet exists, can cap the count at race distance.
            frame.CompletedLaps = F1UdpPackets.CompletedLapsFrom(
                lapStats.CurrentLapNumber, lapStats.ResultStatus, frame.NumberOfLaps);
        }

        if (bundle.Participant is { } participant)
        {
            // Unknown teams show the driver's name as the car model, while CarId keeps the raw
            // numeric team ID.
            frame.CarModel = TeamNames.TryGetValue(participant.TeamId, out var team)
                ? team
                : participant.Name;
            frame.CarId = participant.TeamId.ToString();
            frame.PlayerName = participant.Name;
            frame.IsAIControlled = participant.IsAiControlled;
        }

        // Histories are keyed by car index, so the entry at the player's index belongs to the
        // player. A best lap of 0 or less counts as "no time" and is ignored.
        if (bundle.Histories.TryGetValue(bundle.PlayerCarIndex, out var history))
        {
            if (history.BestLapTimeMs > 0)
            {
                frame.BestLapTimeMs = history.BestLapTimeMs;
            }

            // History can only raise the progress count derived above.
            var historyLaps = ClampToRaceDistance(history.CompletedLaps, frame.NumberOfLaps);
            if (historyLaps > frame.CompletedLaps)
            {
                frame.CompletedLaps = historyLaps;
            }
        }

        // Applied after history so a classification entry can override the position, lap count and
        // result status derived from live data.
        ApplyFinalClassification(bundle, bundle.PlayerCarIndex, frame);

        frame.Rivals = BuildRivals(bundle);

        // Car count fallback chain. If there is no active-car count and no classification count,
        // 19 rivals give 20 cars, because the rival list excludes the player. With none of the
        // three, NumberOfCars is left unset.
        if (bundle.NumActiveCars > 0)
        {
            frame.NumberOfCars = bundle.NumActiveCars;
        }
        else if (bundle.FinalClassificationCars > 0)
        {
            frame.NumberOfCars = bundle.FinalClassificationCars;
        }
        else if (frame.Rivals.Count > 0)
        {
            frame.NumberOfCars = frame.Rivals.Count + 1;
        }

        // The F1 datagrams carry these directly — real values, not missing.
        if (bundle.Status is { } status)
        {
            // These fields are copied as received, with no unit conversion or clamping.
            frame.FuelLiters = status.FuelInTank;
            frame.MaxFuelLiters = status.FuelCapacity;
            frame.MaxRpm = status.MaxRpm;
            frame.BrakeBias = status.FrontBrakeBias;
            frame.PitLimiterOn = status.PitLimiterOn;
            frame.Tc = status.TractionControl;
            frame.Abs = status.AntiLockBrakes;
            frame.MotorMap = status.FuelMix;
            frame.DrsAvailable = status.DrsAllowed;
            frame.Published |= LapChannelMask.Tc | LapChannelMask.Abs | LapChannelMask.MotorMap;
            // An unmapped compound ID gives an empty string rather than the raw number.
            frame.TyreCompound = TyreCompounds.TryGetValue(status.ActualTyreCompound, out var compound)
                ? compound
                : string.Empty;
        }

        return frame;
    }

    /// <summary>
    /// Builds one entry per non-player seat that has a participant record. Each entry is filled in
    /// this order: live lap data, speed, history, final classification, and finally a best-lap
    /// fallback. An empty or missing participant array gives an empty list.
    /// </summary>
    private static List<RivalEntry> BuildRivals(F1UdpBundle bundle)
    {
        var rivals = new List<RivalEntry>();
        var participants = bundle.Participants;
        if (participants is null || participants.Length == 0) return rivals;

        // Only the first NumActiveCars seats are scanned. For example, 20 active cars with 22
        // participant slots scans 20, and a count of 0 scans all 22.
        var cars = bundle.NumActiveCars > 0
            ? Math.Min(bundle.NumActiveCars, participants.Length)
            : participants.Length;

        var player = bundle.PlayerCarIndex;
        var field = bundle.LapField;
        // Read once here so every rival's lap count is capped at the same race distance.
        var sessionTotalLaps = SessionTotalLaps(bundle);

        for (var i = 0; i < cars; i++)
        {
            if (i == player) continue;
            if (participants[i] is not { } p) continue;

            var rival = new RivalEntry
            {
                CarIndex = i,
                CarId = i,
                Name = p.Name,
                CarModel = TeamNames.TryGetValue(p.TeamId, out var team) ? team : p.Name,
                IsPlayer = false,
            };

            // LapField is live race position — not the Timing ladder, which is "best time" order.
            if (field is not null && (uint)i < (uint)field.Length)
            {
                // The index is checked against the LapField array separately, because the
                // participant and lap arrays come from different packets and their lengths may
                // differ.
                var lf = field[i];
                rival.LeaderboardPosition = lf.CarPosition;
                rival.LastLapTimeMs = lf.LastLapTimeMs;
                rival.CurrentLapTimeMs = lf.CurrentLapTimeMs;
                rival.LapDistanceMeters = lf.LapDistanceMetres;
                // Unlike the player's LapCount, the rival count is capped at race distance right
                // away.
                rival.LapsCompleted = F1UdpPackets.CompletedLapsFrom(
                    lf.CurrentLapNumber, lf.ResultStatus, sessionTotalLaps);
                rival.IsLapInvalidated = lf.CurrentLapInvalid;
            }

            if (bundle.CarSpeedKmh is { } speeds && (uint)i < (uint)speeds.Length)
            {
                rival.SpeedKmh = speeds[i];
            }

            // Only positive history times are copied. A history lap count can raise LapsCompleted
            // but never lower it.
            if (bundle.Histories.TryGetValue(i, out var history))
            {
                if (history.BestLapTimeMs > 0) rival.BestLapTimeMs = history.BestLapTimeMs;
                if (history.BestSector1Ms > 0) rival.BestSector1Ms = history.BestSector1Ms;
                if (history.BestSector2Ms > 0) rival.BestSector2Ms = history.BestSector2Ms;
                if (history.BestSector3Ms > 0) rival.BestSector3Ms = history.BestSector3Ms;

                var historyLaps = ClampToRaceDistance(history.CompletedLaps, sessionTotalLaps);
                if (historyLaps > rival.LapsCompleted) rival.LapsCompleted = historyLaps;
            }

            // Runs before the fallback below, so a classification best lap takes priority over
            // using the last lap.
            ApplyFinalClassification(bundle, i, rival);

            // With no best time from any source, the last lap stands in. For example, a last lap
            // of 91234 ms becomes the best lap.
            if (rival.BestLapTimeMs <= 0 && rival.LastLapTimeMs > 0)
            {
                rival.BestLapTimeMs = rival.LastLapTimeMs;
            }

            rivals.Add(rival);
        }

        return rivals;
    }

    /// <summary>
    /// Returns 0 when no Session packet has arrived, which disables capping in ClampToRaceDistance.
    /// </summary>
    private static int SessionTotalLaps(F1UdpBundle bundle) =>
        bundle.Session is { } session ? session.TotalLaps : 0;

    /// <summary>
    /// Caps only when the total is known. For example, 60 laps with a total of 57 gives 57, and 60
    /// laps with a total of 0 stays 60.
    /// </summary>
    private static int ClampToRaceDistance(int laps, int sessionTotalLaps) =>
        sessionTotalLaps > 0 && laps > sessionTotalLaps ? sessionTotalLaps : laps;

    /// <summary>
    /// Only positive classification values override the frame. The best lap keeps the smaller time:
    /// a frame best of 91000 with a classification best of 90500 becomes 90500, while a
    /// classification best of 92000 keeps 91000.
    /// </summary>
    private static void ApplyFinalClassification(F1UdpBundle bundle, int carIndex, TelemetryFrame frame)
    {
        if (GetFinal(bundle, carIndex) is not { } final) return;

        if (final.Position > 0) frame.Position = final.Position;
        if (final.NumLaps > 0) frame.CompletedLaps = final.NumLaps;
        if (final.BestLapTimeMs > 0 && (frame.BestLapTimeMs <= 0 || final.BestLapTimeMs < frame.BestLapTimeMs))
        {
            frame.BestLapTimeMs = final.BestLapTimeMs;
        }

        if (final.ResultStatus > 0) frame.ResultStatus = final.ResultStatus;
    }

    /// <summary>
    /// Same rules as the frame overload, except that this one does not copy ResultStatus.
    /// </summary>
    private static void ApplyFinalClassification(F1UdpBundle bundle, int carIndex, RivalEntry entry)
    {
        if (GetFinal(bundle, carIndex) is not { } final) return;

        if (final.Position > 0) entry.LeaderboardPosition = final.Position;
        if (final.NumLaps > 0) entry.LapsCompleted = final.NumLaps;
        if (final.BestLapTimeMs > 0 && (entry.BestLapTimeMs <= 0 || final.BestLapTimeMs < entry.BestLapTimeMs))
        {
            entry.BestLapTimeMs = final.BestLapTimeMs;
        }
    }

    /// <summary>
    /// Returns null when there is no classification array or the index falls outside it. It also
    /// returns null when the index is at or beyond the reported car count, so with 20 cars, index
    /// 21 gives null. An all-zero entry is treated as having no data.
    /// </summary>
    private static F1UdpPackets.FinalClassificationEntry? GetFinal(F1UdpBundle bundle, int carIndex)
    {
        var final = bundle.FinalClassification;
        // The unsigned cast also rejects negative indexes.
        if (final is null || (uint)carIndex >= (uint)final.Length) return null;
        if (bundle.FinalClassificationCars > 0 && carIndex >= bundle.FinalClassificationCars) return null;

        var f = final[carIndex];
        return f.Position > 0 || f.NumLaps > 0 || f.BestLapTimeMs > 0 ? f : null;
    }

    /// <summary>
    /// Formats 2024 and later use the table that includes Sprint Shootout. So session type 13 reads
    /// "Time Trial" under format 2023 but "Sprint Shootout" under 2024, and an unknown type gives
    /// an empty string.
    /// </summary>
    private static string SessionTypeName(int packetFormat, int sessionType) =>
        (packetFormat >= 2024 ? SessionTypesModern : SessionTypesLegacy).TryGetValue(sessionType, out var name)
            ? name
            : string.Empty;

    private static string TrackName(int trackId)
    {
        return TrackNames.TryGetValue(trackId, out var name) ? name : string.Empty;
    }

    private static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
}
