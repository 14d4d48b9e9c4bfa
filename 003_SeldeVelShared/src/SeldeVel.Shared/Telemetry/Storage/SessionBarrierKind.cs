namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>Whether an intent barrier permits a normal capture to start.</summary>
public enum SessionBarrierKind
{
    /// <summary>
    /// None is 0, the default, and means no barrier blocks capture.
    /// </summary>
    None = 0,
    DeletionRequested = 1,
    UploadSuppressed = 2,
    Suppressed = 3
}
