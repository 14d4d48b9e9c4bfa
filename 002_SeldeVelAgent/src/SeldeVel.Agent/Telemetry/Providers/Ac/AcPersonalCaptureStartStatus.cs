namespace SeldeVel.Agent.Telemetry.Providers.Ac;

/// <summary>How the AC personal capture started: with the CSP listener, or on shared memory alone and why.</summary>
public enum AcPersonalCaptureStartStatus
{
    ExtendedListening,
    /// <summary>
    /// Shared memory alone, chosen by preference rather than forced by a failure.
    /// </summary>
    ReducedByPreference,
    ReducedConfigurationUnavailable,
}
