/*
 * Carries one corner's entry, apex and exit distances with its apex speed and peak lateral G; only
 * the reference time delta can change after creation.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.Telemetry.Analysis;

/// <summary>Entry/apex/exit geometry for one corner.</summary>
public sealed class CornerInfo
{
    public int Index { get; init; }
    public float EntryDistanceM { get; init; }
    public float ApexDistanceM { get; init; }
    public float ExitDistanceM { get; init; }
    public float ApexSpeedKmh { get; init; }
    public float PeakLatG { get; init; }
    public int TimeDeltaVsRefMs { get; set; }
    public string Label { get; init; } = string.Empty;
}
