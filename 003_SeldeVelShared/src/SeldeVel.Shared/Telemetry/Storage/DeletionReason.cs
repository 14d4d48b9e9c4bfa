namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Origin of a deletion intent. Both barrier reasons are system state, never
/// account intent: a near-quota upload report or quota reconciliation only ever
/// moves an account-visible project into <c>RemoteBarrier</c>, and neither reason
/// implies the requesting account owns the project.
/// </summary>
public enum DeletionReason
{
    /// <summary>
    /// Manual is 0, so a defaulted reason reads as a manual deletion.
    /// </summary>
    Manual = 0,
    AutoCleanup = 1,
    RemoteSync = 2,
    RemoteBarrier = 3
}
