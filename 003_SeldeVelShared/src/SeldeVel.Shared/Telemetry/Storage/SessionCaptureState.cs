namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Local lifecycle of one persisted recording attempt. A row owns a binary
/// only while it is in the <c>Open</c> state or while a concurrent append is
/// still unresolved; every other persisting terminal publishes an explicit
/// manifest first so the purge boundary can prove no frame bytes remain.
/// </summary>
public enum SessionCaptureState
{
    /// <summary>
    /// Open is the zero default, so an unset row reads as still owning its binary.
    /// </summary>
    Open = 0,
    /// <summary>
    /// Values are explicit, so reordering members keeps the stored numbers.
    /// </summary>
    Closed = 1,

    /// <summary>An empty attempt that never owned a frame binary or object.</summary>
    Discarded = 2,

    /// <summary>Recovered during startup; self-describing offsets are retained.</summary>
    Interrupted = 3,

    /// <summary>A legacy, pre-readability row whose identity could not be verified.</summary>
    Historical = 4,

    /// <summary>Owned frame bytes were removed but the bounded provenance remains.</summary>
    Deleted = 5
}
