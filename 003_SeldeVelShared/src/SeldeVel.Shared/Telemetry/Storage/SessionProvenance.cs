namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Bounded, already-understood origin of a local session row. None of the
/// values below is an account, simulator payload, path or upload credential:
/// keeping them sensitivity-minimised is what lets account-wide purge and
/// quota assumptions distinguish local captures from account evidence.
/// </summary>
public enum SessionProvenance
{
    /// <summary>Shared-memory or wire capture; an anonymous local recording by constitution.</summary>
    Capture = 0,

    /// <summary>Explicitly anonymous no-login capture; bounded by local retention only.</summary>
    NoLoginCapture = 1,

    /// <summary>Observed from another account's records; never inferred from frame kind.</summary>
    RemoteEvidence = 2,

    /// <summary>Accepted through the existing recoverable-upload ownership law.</summary>
    UploadAdopted = 3,

    /// <summary>A documented local import source, for example a verified LMU copy.</summary>
    LocalImport = 4
}
