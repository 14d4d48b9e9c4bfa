namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Phases of the system-owned session deletion barrier. The relative order is
/// the contract: a row never moves backwards, no frame may be claimed for upload
/// once the barrier exists, and a synchronization claim may not settle once the
/// barrier has reached a remote write or the later physical purge.
/// </summary>
public enum DeletionPhase
{
    /// <summary>Local-only deletion; no account key has ever reached the post hook.</summary>
    Intent = 0,

    /// <summary>Remote read-before-delete in progress; unknown outcomes are not assumed.</summary>
    RemoteInFlight = 1,

    /// <summary>The account-visible subject is no longer present (deleted or 404).</summary>
    RemoteConfirmed = 2,

    /// <summary>Local physical cleanup has begun; no remote write or retry is possible now.</summary>
    Purging = 3,

    /// <summary>Local rows and binary are physically gone; only a tombstone remains.</summary>
    Complete = 4
}
