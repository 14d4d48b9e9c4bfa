namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>Outcome of creating or reconciling a physical-deletion intent.</summary>
public enum DeletionRequestOutcome
{
    /// <summary>
    /// Created is 0, the default, so an unset outcome reads as a newly created request.
    /// </summary>
    Created = 0,

    /// <summary>An identical active request already existed; no new state was written.</summary>
    Existing = 1,

    /// <summary>A request already exists for a different scope or phase.</summary>
    Conflict = 2,

    /// <summary>The capability did not match the stored access digest.</summary>
    Rejected = 3
}
