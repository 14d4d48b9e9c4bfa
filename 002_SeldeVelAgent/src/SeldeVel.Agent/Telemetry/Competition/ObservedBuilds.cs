/*
 * Bundles three strings into one immutable record compared by value.
 */
namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record ObservedBuilds(string AcBuild, string CspVersion, string CspBuild);
