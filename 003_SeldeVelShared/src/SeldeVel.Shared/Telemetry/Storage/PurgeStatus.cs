using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Outcome of one pass through the stepper. The pump leases work from the
/// result and re-schedules each subject from its own <c>NextAttemptUtc</c>;
/// quota checks keep blocking while a subject is still outstanding.
/// </summary>
public enum PurgeStatus
{
    /// <summary>No intent exists, or the phase leaves remote outcome to the projection lane.</summary>
    NotReady = 0,

    /// <summary>The remote outcome is known but the phase precondition is not satisfied yet.</summary>
    Waiting = 1,

    /// <summary>A transient remote failure reset the lease; retry after <c>NextAttemptUtc</c>.</summary>
    Retry = 2,

    /// <summary>Every local row and binary for the scoped subject is gone.</summary>
    Complete = 3
}
