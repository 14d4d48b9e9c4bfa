/*
 * Outcomes, triggers and transport statuses used by TimeAnchorService.TickAsync.
 */
namespace SeldeVel.Agent.Telemetry.Competition;

public enum AnchorOutcome
{
    NotDue,
    Recorded,
    NoSession,
    SessionMismatch,
    Transient,
    Unauthorized,
    Rejected,
    EpochChangedInFlight,
    NotPersisted,
    Stopped,
    Revoked
}

public enum AnchorTrigger
{
    AttemptStart,
    Periodic,
    Retry,
    SourceEpochChange,
    Resume,
    Reconnect,
    StaleBeforeCommit
}

/// <summary>
/// Rejected and Revoked stop the producer, while IdempotencyConflict discards the pending request
/// id and retries.
/// </summary>
public enum AnchorTransportStatus
{
    Ok,
    Transient,
    Unauthorized,
    Rejected,
    IdempotencyConflict,
    Revoked
}
