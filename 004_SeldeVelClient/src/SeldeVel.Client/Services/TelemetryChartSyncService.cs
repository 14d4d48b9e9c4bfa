namespace SeldeVel.Client.Services;

/// <summary>
/// Shares the position hovered on one telemetry chart with every subscriber: the cursor decks
/// of the diary and the analysis workspace, and the track map.
/// </summary>
public static class TelemetryChartSyncService
{
    /// <summary>Raised with the hovered lap fraction (0..1).</summary>
    public static event Action<double>? HoveredDistanceChanged;

    /// <summary>Raised with the hovered lap-spline distance in metres.</summary>
    public static event Action<double>? HoveredSplineMetersChanged;

    public static void NotifyHoveredDistance(double distanceNorm) => HoveredDistanceChanged?.Invoke(distanceNorm);

    public static void NotifyHoveredSplineMeters(double meters) => HoveredSplineMetersChanged?.Invoke(meters);
}
