/*
 * Records for the PistaMode car and track context, and for a manually chosen session phase tied to
 * that context by ContextId.
 */
namespace SeldeVel.Shared.LocalApp;

public sealed record PistaControlContext(
    Guid ContextId,
    string CarName,
    string TrackName,
    DateTime UpdatedUtc,
    bool CaptureEnabled = false,
    bool ControlledCapture = false,
    bool ModeClassified = false);

public sealed record PistaManualSelection(
    Guid ContextId,
    Guid SelectionId,
    PistaManualPhase Phase,
    DateTime SelectedUtc)
{
    /// <summary>
    /// Heat and Final both report Race and Unspecified reports Unknown. An enum value not listed
    /// gives an empty string.
    /// </summary>
    public string SessionType => Phase switch
    {
        PistaManualPhase.Unspecified => "Unknown",
        PistaManualPhase.Practice => "Practice",
        PistaManualPhase.Qualifying => "Qualifying",
        PistaManualPhase.Heat or PistaManualPhase.Final => "Race",
        _ => string.Empty,
    };
}
