namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>Classification of a remote membership check or delete call.</summary>
public enum RemoteOutcomeKind
{
    /// <summary>
    /// Completed is 0, so an unset outcome reads as completed.
    /// </summary>
    Completed = 0,
    Pending = 1,
    Transient = 2,
    RateLimited = 3,
    Unauthorized = 4,
    Unavailable = 5,
    NotAcknowledged = 6,
    Conflict = 7
}
