/*
 * Bundles a capture status, a version string and two sets of bootstrap protocol limits into one
 * immutable record.
 */
namespace SeldeVel.Agent.Telemetry.Providers.Ac;

public sealed record AcPersonalCaptureConfiguration(
    string Status,
    string CspVersion,
    Competition.BootstrapProtocolLimitsV1 BootstrapLimits,
    Competition.BootstrapProtocolLimitsV1 ProfileLimits);
