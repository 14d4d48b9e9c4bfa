/*
 * Mutable data classes for a finished driving session. A create request carries the session's
 * track, car, player, results, aid settings, laps, participants and optional capture, environment,
 * setup and LMU data. Summary and detail classes return it, with the detail inheriting every
 * summary field and adding player, aid, lap, participant, environment and setup data. Every string
 * defaults to empty and every list to a new empty list. Nested objects stay null unless set.
 */
namespace SeldeVel.Shared.DTOs;

public class CreateSessionRequest
{
    // Client-generated session identity
    public Guid ClientSessionId { get; set; } = Guid.NewGuid();
    public string SimulatorId { get; set; } = string.Empty;
    public string SessionType { get; set; } = string.Empty;
    public string TrackName { get; set; } = string.Empty;
    public string CarModel { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    public string PlayerNick { get; set; } = string.Empty;
    public int TotalLaps { get; set; }
    public int BestLapTimeMs { get; set; }
    public int FinalPosition { get; set; }
    public int TotalCars { get; set; }
    public string TyreCompound { get; set; } = string.Empty;
    public bool PenaltiesEnabled { get; set; }
    public float AidFuelRate { get; set; }
    public float AidTyreRate { get; set; }
    public float AidMechanicalDamage { get; set; }
    public bool AidTyreBlankets { get; set; }
    public float AidStabilityControl { get; set; }
    public bool AidAutoClutch { get; set; }
    public bool AidAutoBlip { get; set; }
    public List<LapDto> Laps { get; set; } = new();
    public DateTime StartedAt { get; set; }
    public DateTime EndedAt { get; set; }
    public List<SessionParticipantDto> Participants { get; set; } = new();
    public SessionCaptureDto? Capture { get; set; }
    public SessionEnvironmentDto? Environment { get; set; }
    public SetupSnapshot? Setup { get; set; }
    /// <summary>
    /// Lmu is dropped from the JSON when null, so sessions without it produce no lmu key, while
    /// other null nested objects are still written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public LmuSessionCard? Lmu { get; set; }

    /// <summary>
    /// Starts as a new empty list, so each request owns its own list and a missing setups property
    /// leaves it empty rather than null.
    /// </summary>
    public List<SessionSetupEntry> Setups { get; set; } = new();
}

/// <summary>
/// Holds the list-level fields only; player, aid, lap and participant data appear solely in the
/// derived detail class.
/// </summary>
public class SessionSummaryDto
{
    public Guid Id { get; set; }
    public string SimulatorId { get; set; } = string.Empty;
    public string SessionType { get; set; } = string.Empty;
    public string TrackName { get; set; } = string.Empty;
    public string CarModel { get; set; } = string.Empty;
    public int TotalLaps { get; set; }
    public int BestLapTimeMs { get; set; }
    public int FinalPosition { get; set; }
    public int TotalCars { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime EndedAt { get; set; }
    public SessionCaptureDto? Capture { get; set; }
    public string TyreCompound { get; set; } = string.Empty;
    /// <summary>
    /// Only summary and detail declare this flag, and the create request has no such property.
    /// </summary>
    public bool IsSeasonPack2026 { get; set; }
}

/// <summary>
/// Extends the summary, so a detail object also serializes every summary field, including Id and
/// the flag above.
/// </summary>
public class SessionDetailDto : SessionSummaryDto
{
    public string PlayerName { get; set; } = string.Empty;
    public bool PenaltiesEnabled { get; set; }
    public float AidFuelRate { get; set; }
    public float AidTyreRate { get; set; }
    public float AidMechanicalDamage { get; set; }
    public bool AidTyreBlankets { get; set; }
    public float AidStabilityControl { get; set; }
    public bool AidAutoClutch { get; set; }
    public bool AidAutoBlip { get; set; }
    public List<LapDto> Laps { get; set; } = new();
    public List<SessionParticipantDto> Participants { get; set; } = new();
    public SessionEnvironmentDto? Environment { get; set; }
    public SetupSnapshot? Setup { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public LmuSessionCard? Lmu { get; set; }

    /// <summary>
    /// Per-vehicle setup snapshots. Defaults to empty so callers never receive null.
    /// </summary>
    public List<SessionSetupEntry> Setups { get; set; } = new();
    public string PlayerNick { get; set; } = string.Empty;
}
