namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// The agent's own localhost port record (<c>port.json</c>) is only used after every check
/// below succeeds; anything else maps to <see cref="Missing"/> so the desktop starts from a
/// clean topology instead of failing the session.
/// </summary>
public enum AgentEndpointInspectionResult
{
    /// <summary>
    /// Usable is the zero default, so an unset result already reads as usable.
    /// </summary>
    Usable,
    Missing,
    Corrupt,
    UnsupportedFormat,
    WrongRoot,
    StaleProcess,
    NotListening
}
