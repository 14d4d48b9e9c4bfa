/*
 * Holds fixed identifiers for the PistaMode capture trial. The trial counts as enabled only when
 * SELDEVEL_PISTA_CONTROLLED_CAPTURE is exactly "1"; any other value, or no value, disables it.
 */
namespace SeldeVel.Shared.LocalApp;

/// <summary>Shared constants for the native PistaMode capture trial.</summary>
public static class PistaCaptureTrial
{
    public const string EnvironmentVariable = "SELDEVEL_PISTA_CONTROLLED_CAPTURE";
    public const string CaptureSignal = "pista-controlled-capture:v1";
    public const string MissingClassification = "driving-mode-classification";
    public const string MissingSplineAlignment = "lap-spline-alignment";
    public const string NativeModeSignal = "pista-internal-mode:mono-309cea0f:v1";

    public static bool IsEnabled => Environment.GetEnvironmentVariable(EnvironmentVariable) == "1";
}
