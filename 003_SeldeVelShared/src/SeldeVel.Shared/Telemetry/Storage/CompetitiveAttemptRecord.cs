namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>Row describing a participant's competitive attempt and its best admitted result.</summary>
public sealed record CompetitiveAttemptRecord(Guid AttemptId, long ParticipantGeneration, Guid AccountId,
    string ServiceOrigin, string Phase, string TerminalReason,
    int? BestAdmittedLapTimeMs, string? BestAdmittedFinishTicks, DateTimeOffset UpdatedAtUtc);
