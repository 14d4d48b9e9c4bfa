/*
 * Builds and updates the list of session participants. Capture turns one telemetry frame into a
 * list with the player first, followed by each rival that is not the player. MergeInto and
 * MergeRivalInto fold later observations into an existing participant under the same rules. Text,
 * position, coordinates, distance and last lap are overwritten only by meaningful incoming values,
 * best times keep the lowest non-zero value, and laps completed only grows. ResolveCarCount picks
 * the larger of two car counts.
 */
using System.Collections.Generic;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Telemetry;

public static class SessionGrid
{
    /// <summary>
    /// The player entry uses PlayerCarID for both CarIndex and CarId, and takes the name from
    /// PlayerName with PlayerNick as fallback. It reports CompletedLaps, or LapCount when
    /// CompletedLaps is zero or less. The frame's sector times go into the best-sector fields as
    /// they are.
    /// </summary>
    public static List<SessionParticipantDto> Capture(TelemetryFrame frame)
    {
        var list = new List<SessionParticipantDto>(1 + (frame.Rivals?.Count ?? 0))
        {
            new()
            {
                CarIndex = frame.PlayerCarID,
                CarId = frame.PlayerCarID,
                LeaderboardPosition = frame.Position,
                WorldX = frame.CarWorldX,
                WorldY = frame.CarWorldY,
                WorldZ = frame.CarWorldZ,
                LapDistanceMeters = frame.DistanceTraveled,
                Name = FirstNonEmpty(frame.PlayerName, frame.PlayerNick),
                CarModel = frame.CarModel ?? string.Empty,
                IsPlayer = true,
                LastLapTimeMs = frame.LastLapTimeMs,
                BestLapTimeMs = frame.BestLapTimeMs,
                BestSector1Ms = frame.Sector1TimeMs,
                BestSector2Ms = frame.Sector2TimeMs,
                BestSector3Ms = frame.Sector3TimeMs,
                LapsCompleted = frame.CompletedLaps > 0 ? frame.CompletedLaps : frame.LapCount
            }
        };

        // With no rival list the result holds only the player entry.
        if (frame.Rivals is null)
        {
            return list;
        }

        foreach (var r in frame.Rivals)
        {
            if (r.IsPlayer)
            {
                continue;
            }

            // Rivals are dropped when flagged as the player, or when their CarId matches a
            // non-zero PlayerCarID, so the player is not listed twice; the id check is skipped
            // when PlayerCarID is 0.
            if (r.CarId == frame.PlayerCarID && frame.PlayerCarID != 0)
            {
                continue;
            }

            list.Add(SessionParticipantDto.FromRival(r));
        }

        return list;
    }

    /// <summary>
    /// Negative counts are treated as zero and the larger value wins, e.g. (-1, 20) gives 20 and
    /// (22, 20) gives 22; two non-positive counts give 0.
    /// </summary>
    public static int ResolveCarCount(int reportedCars, int fallbackCars)
    {
        int reported = reportedCars > 0 ? reportedCars : 0;
        int fallback = fallbackCars > 0 ? fallbackCars : 0;
        return reported >= fallback ? reported : fallback;
    }

    /// <summary>
    /// Updates target in place. Blank names and car models never overwrite, and accepted ones are
    /// trimmed. IsPlayer is sticky: once true it stays true.
    /// </summary>
    public static void MergeInto(SessionParticipantDto target, SessionParticipantDto incoming)
    {
        if (!string.IsNullOrWhiteSpace(incoming.Name))
        {
            target.Name = incoming.Name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(incoming.CarModel))
        {
            target.CarModel = incoming.CarModel.Trim();
        }

        if (incoming.LeaderboardPosition > 0)
        {
            target.LeaderboardPosition = incoming.LeaderboardPosition;
        }

        // Coordinates are copied as a set only when X or Z is non-zero, so a zero Y still
        // overwrites when the others are present; X and Z both zero is treated as no position.
        if (incoming.WorldX != 0 || incoming.WorldZ != 0)
        {
            target.WorldX = incoming.WorldX;
            target.WorldY = incoming.WorldY;
            target.WorldZ = incoming.WorldZ;
        }

        if (incoming.LapDistanceMeters > 0)
        {
            target.LapDistanceMeters = incoming.LapDistanceMeters;
        }

        target.IsPlayer |= incoming.IsPlayer;

        if (incoming.LastLapTimeMs > 0)
        {
            target.LastLapTimeMs = incoming.LastLapTimeMs;
        }

        // A zero in target means no best yet, so the first positive value is taken; after that
        // only a faster time replaces it, e.g. with target 92000, incoming 91500 is taken and
        // 93000 is ignored.
        if (incoming.BestLapTimeMs > 0)
        {
            if (target.BestLapTimeMs == 0 || incoming.BestLapTimeMs < target.BestLapTimeMs)
            {
                target.BestLapTimeMs = incoming.BestLapTimeMs;
            }
        }

        if (incoming.BestSector1Ms > 0)
        {
            if (target.BestSector1Ms == 0 || incoming.BestSector1Ms < target.BestSector1Ms)
            {
                target.BestSector1Ms = incoming.BestSector1Ms;
            }
        }

        if (incoming.BestSector2Ms > 0)
        {
            if (target.BestSector2Ms == 0 || incoming.BestSector2Ms < target.BestSector2Ms)
            {
                target.BestSector2Ms = incoming.BestSector2Ms;
            }
        }

        if (incoming.BestSector3Ms > 0)
        {
            if (target.BestSector3Ms == 0 || incoming.BestSector3Ms < target.BestSector3Ms)
            {
                target.BestSector3Ms = incoming.BestSector3Ms;
            }
        }

        // Laps completed never decreases, so merging an older snapshot cannot roll progress back.
        if (incoming.LapsCompleted > target.LapsCompleted)
        {
            target.LapsCompleted = incoming.LapsCompleted;
        }
    }

    /// <summary>
    /// Applies the same rules as MergeInto, but reads a RivalEntry directly instead of a
    /// participant.
    /// </summary>
    public static void MergeRivalInto(SessionParticipantDto target, RivalEntry r)
    {
        if (!string.IsNullOrWhiteSpace(r.Name))
        {
            target.Name = r.Name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(r.CarModel))
        {
            target.CarModel = r.CarModel.Trim();
        }

        if (r.LeaderboardPosition > 0)
        {
            target.LeaderboardPosition = r.LeaderboardPosition;
        }

        if (r.WorldX != 0 || r.WorldZ != 0)
        {
            target.WorldX = r.WorldX;
            target.WorldY = r.WorldY;
            target.WorldZ = r.WorldZ;
        }

        if (r.LapDistanceMeters > 0)
        {
            target.LapDistanceMeters = r.LapDistanceMeters;
        }

        target.IsPlayer |= r.IsPlayer;

        if (r.LastLapTimeMs > 0)
        {
            target.LastLapTimeMs = r.LastLapTimeMs;
        }

        // Unlike MergeInto, a rival without a best lap offers its last lap as a best-lap
        // candidate, e.g. best 0 and last 93000 compete as 93000 against the target's current
        // best.
        int bestLap = r.BestLapTimeMs > 0 ? r.BestLapTimeMs : r.LastLapTimeMs;
        if (bestLap > 0)
        {
            if (target.BestLapTimeMs == 0 || bestLap < target.BestLapTimeMs)
            {
                target.BestLapTimeMs = bestLap;
            }
        }

        if (r.BestSector1Ms > 0)
        {
            if (target.BestSector1Ms == 0 || r.BestSector1Ms < target.BestSector1Ms)
            {
                target.BestSector1Ms = r.BestSector1Ms;
            }
        }

        if (r.BestSector2Ms > 0)
        {
            if (target.BestSector2Ms == 0 || r.BestSector2Ms < target.BestSector2Ms)
            {
                target.BestSector2Ms = r.BestSector2Ms;
            }
        }

        if (r.BestSector3Ms > 0)
        {
            if (target.BestSector3Ms == 0 || r.BestSector3Ms < target.BestSector3Ms)
            {
                target.BestSector3Ms = r.BestSector3Ms;
            }
        }

        if (r.LapsCompleted > target.LapsCompleted)
        {
            target.LapsCompleted = r.LapsCompleted;
        }
    }

    /// <summary>
    /// Returns the first argument that has non-whitespace text, trimmed, or an empty string when
    /// neither has any.
    /// </summary>
    private static string FirstNonEmpty(string a, string b)
    {
        if (!string.IsNullOrWhiteSpace(a))
        {
            return a.Trim();
        }

        if (!string.IsNullOrWhiteSpace(b))
        {
            return b.Trim();
        }

        return string.Empty;
    }
}
