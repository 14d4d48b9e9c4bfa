/*
 * Error codes for setup library operations; None is first, so the default value is None.
 */
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Setups;

public enum SetupLibraryError
{
    None,
    ConnectorUnavailable,
    NameConflict,
    NotFound,
    NoChanges,
    WriteFailed,
    ParseWarning,
    EmptySource,
    NeedsOverwriteConfirm,
    NeedsCarConfirm,
    LiveCaptureNotWritable
}
