/*
 * Models mini-sector timing bins over normalised lap positions and wraps them in a result. HasData
 * is true only when at least one bin has a positive time.
 */
namespace SeldeVel.Shared.Telemetry.Analysis;

public sealed class MiniSectorBin
{
    public int Index { get; init; }
    public float StartNorm { get; init; }
    public float EndNorm { get; init; }
    public int TimeMs { get; init; }
    public int SectorGroup { get; init; }
}

public sealed class MiniSectorResult
{
    public bool HasData => Bins.Count > 0 && Bins.Any(b => b.TimeMs > 0);
    public IReadOnlyList<MiniSectorBin> Bins { get; init; } = [];
    public bool UsesOfficialLapBounds { get; init; }
    public double? GridLengthMeters { get; init; }
    public string? UnavailableReason { get; init; }
}
