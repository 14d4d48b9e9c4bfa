/*
 * Describes one setup property to observe, with its source, unit and observation mode.
 */
namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record AcSetupPropertyRequirement(
    string PropertyId,
    string Source,
    string Unit,
    AcSetupObservationMode ObservationMode);
