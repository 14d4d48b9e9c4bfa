/*
 * Describes one car of a session's field for transfer: identity, position, world coordinates and
 * timing. FromRival copies a RivalEntry field by field, trimming the name and car model and
 * turning null into empty. It leaves VehFilename empty and the three optional lists null, so those
 * are filled elsewhere or not at all.
 */
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Shared.DTOs;

/// <summary>One car of a session's field: identity, position, timing and, for LMU rivals, stored laps and trace.</summary>
public class SessionParticipantDto
{
    public int CarIndex { get; set; }
    public int CarId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsPlayer { get; set; }
    public string CarModel { get; set; } = string.Empty;
    /// <summary>
    /// FromRival does not set this, so it stays empty for converted rivals.
    /// </summary>
    public string VehFilename { get; set; } = string.Empty;
    public int LeaderboardPosition { get; set; }
    public float WorldX { get; set; }
    public float WorldY { get; set; }
    public float WorldZ { get; set; }
    public float LapDistanceMeters { get; set; }
    public int LapsCompleted { get; set; }
    public int LastLapTimeMs { get; set; }
    public int BestLapTimeMs { get; set; }
    public int BestSector1Ms { get; set; }
    public int BestSector2Ms { get; set; }
    public int BestSector3Ms { get; set; }
    /// <summary>
    /// These three lists stay null after FromRival; null means not provided, not an empty
    /// collection.
    /// </summary>
    public List<int>? LapTimesMs { get; set; }
    public List<LmuRivalLap>? LmuLaps { get; set; }
    public List<RivalTracePoint>? BestLapTrace { get; set; }

    /// <summary>
    /// A rival name of "  Alex " becomes "Alex", and a null car model becomes "".
    /// </summary>
    public static SessionParticipantDto FromRival(RivalEntry rival) => new()
    {
        CarIndex = rival.CarIndex,
        CarId = rival.CarId,
        Name = rival.Name?.Trim() ?? string.Empty,
        IsPlayer = rival.IsPlayer,
        CarModel = rival.CarModel?.Trim() ?? string.Empty,
        LeaderboardPosition = rival.LeaderboardPosition,
        WorldX = rival.WorldX,
        WorldY = rival.WorldY,
        WorldZ = rival.WorldZ,
        LapDistanceMeters = rival.LapDistanceMeters,
        LapsCompleted = rival.LapsCompleted,
        LastLapTimeMs = rival.LastLapTimeMs,
        BestLapTimeMs = rival.BestLapTimeMs,
        BestSector1Ms = rival.BestSector1Ms,
        BestSector2Ms = rival.BestSector2Ms,
        BestSector3Ms = rival.BestSector3Ms,
    };
}
