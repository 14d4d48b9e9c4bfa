/*
 * Complete is value 0, so an unset LapCoverageState reads as Complete.
 */
namespace SeldeVel.Shared.Telemetry.Coverage;

public enum LapCoverageState
{
    Complete,
    Incomplete,
    Conflict
}
