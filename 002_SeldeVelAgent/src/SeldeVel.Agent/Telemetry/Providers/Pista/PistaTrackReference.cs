/*
 * Immutable description of a track: optional identifiers, a nominal length and a start/finish
 * position.
 */
namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed record PistaTrackReference(
    string? NativeId,
    string? DisplayName,
    string? Layout,
    double NominalLengthMeters,
    double StartFinishNormalizedPosition);
