/*
 * Checks that the corner debrief charges each corner only the time lost between that corner's
 * entry and exit.
 */
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Tests;

public sealed class AnalysisTests
{
    [Fact]
    public void ACornerCostsOnlyTheTimeLostInsideIt()
    {
        // Both laps run 100 km/h (36 ms a metre); the driver loses 500 ms between 100 m and 200 m only.
        static List<TelemetryFrameSlim> Lap(int lostMs) => Enumerable.Range(0, 101).Select(i => new TelemetryFrameSlim
        {
            DistanceMeters = i * 10,
            SpeedKmh = 100,
            Throttle = 1,
            CurrentLapTimeMs = i * 360 + lostMs * Math.Clamp(i - 10, 0, 10) / 10
        }).ToList();
        CornerInfo Corner(int index, float entry) => new()
        {
            Index = index, Label = $"T{index}", EntryDistanceM = entry, ApexDistanceM = entry + 50, ExitDistanceM = entry + 100
        };

        // The first lap's extra time grows from 0 at 100 m (i=10) to 500 ms at 200 m (i=20) and
        // then stays at 500. Corner 1 (100–200 m) therefore costs 500 ms, and corner 2 (600–700 m)
        // costs nothing and is absent.
        var debrief = TelemetryAnalysisEngine.BuildCornerDebrief(Lap(500), Lap(0), [Corner(1, 100), Corner(2, 600)]);

        Assert.Equal((1, 500), (debrief.Single().CornerIndex, debrief.Single().TimeCostMs));
    }
}
