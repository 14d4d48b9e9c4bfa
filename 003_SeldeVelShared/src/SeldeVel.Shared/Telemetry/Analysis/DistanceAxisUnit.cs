namespace SeldeVel.Shared.Telemetry.Analysis;

/// <summary>
/// <c>ProgressSpline.reset_relative_spline_basis</c> uses <c>Meters</c>.
/// <c>PercentOfLap</c> is out of scope for supported programs.
/// </summary>
public enum DistanceAxisUnit
{
    /// <summary>
    /// Meters is the zero default, matching the unit the summary names.
    /// </summary>
    Meters,
    PercentOfLap
}
