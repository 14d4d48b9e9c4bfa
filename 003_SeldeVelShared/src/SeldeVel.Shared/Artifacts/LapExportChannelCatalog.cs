/*
 * Maps each export channel id to its metadata and to a function that reads that channel's value
 * from a LapParquetRow as a double. All entries sit in one static table that is built once. TryGet
 * looks up one id, and Ids lists every id in the table.
 */
using System;
using System.Collections.Generic;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Shared.Artifacts;

/// <summary>
/// The producible export channel catalog: <see cref="LapParquetRow"/> fields plus the
/// elapsed lap-time axis. Each id maps to primitive/unit metadata + a row-value accessor.
/// </summary>
public static class LapExportChannelCatalog
{
    public const string TimeAxisChannelId = "lapTimeMs";
    /// <summary>
    /// Default source for channels read from the simulator; lapTimeMs and distanceMeters instead
    /// use "seldevel.agent".
    /// </summary>
    const string Source = "ac.shared_memory";

    /// <summary>
    /// Every channel gets the same fixed "scalar-v1" value in that constructor position, so only
    /// the other six arguments vary per channel.
    /// </summary>
    static CompetitiveExportChannel Make(string id, string primitive, string unit, string source, string semantics, string absence)
        => new(id, primitive, unit, source, "scalar-v1", semantics, absence);

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so "Speed" does not match "speed".
    /// Integer fields such as gear and lap time are widened to double by their accessors, while
    /// their metadata still reports int64.
    /// </summary>
    static readonly Dictionary<string, (CompetitiveExportChannel Meta, Func<LapParquetRow, double> Value)> Channels = new(StringComparer.Ordinal)
    {
        [TimeAxisChannelId] = (Make(TimeAxisChannelId, "int64", "ms", "seldevel.agent", "elapsed time of the current lap", "not captured"), r => r.CurrentLapTimeMs),
        ["speed"] = (Make("speed", "float64", "km/h", Source, "vehicle speed", "not captured"), r => r.SpeedKmh),
        ["throttle"] = (Make("throttle", "float64", "ratio", Source, "throttle pedal 0..1", "not captured"), r => r.Throttle),
        ["brake"] = (Make("brake", "float64", "ratio", Source, "brake pedal 0..1", "not captured"), r => r.Brake),
        ["clutch"] = (Make("clutch", "float64", "ratio", Source, "clutch pedal 0..1", "not captured"), r => r.Clutch),
        ["steering"] = (Make("steering", "float64", "degrees", Source, "steering angle", "not captured"), r => r.SteeringAngle),
        ["rpm"] = (Make("rpm", "float64", "rpm", Source, "engine speed", "not captured"), r => r.Rpm),
        ["gear"] = (Make("gear", "int64", "gear", Source, "selected gear, -1 reverse, 0 neutral", "not captured"), r => r.Gear),
        ["accLateral"] = (Make("accLateral", "float64", "g", Source, "lateral acceleration", "not captured"), r => r.AccGLateral),
        ["accLongitudinal"] = (Make("accLongitudinal", "float64", "g", Source, "longitudinal acceleration", "not captured"), r => r.AccGFrontal),
        ["accVertical"] = (Make("accVertical", "float64", "g", Source, "vertical acceleration", "not captured"), r => r.AccGVertical),
        ["distanceNorm"] = (Make("distanceNorm", "float64", "ratio", Source, "normalized track position 0..1", "not captured"), r => r.DistanceNorm),
        ["distanceMeters"] = (Make("distanceMeters", "float64", "m", "seldevel.agent", "distance integrated from lap start", "not captured"), r => r.DistanceMeters),
        ["worldX"] = (Make("worldX", "float64", "m", Source, "world position X", "not captured"), r => r.WorldX),
        ["worldZ"] = (Make("worldZ", "float64", "m", Source, "world position Z", "not captured"), r => r.WorldZ),
    };

    public static bool TryGet(string channelId, out CompetitiveExportChannel meta, out Func<LapParquetRow, double> value)
    {
        // On a hit, both parts of the stored tuple are returned together.
        if (Channels.TryGetValue(channelId, out var entry)) { meta = entry.Meta; value = entry.Value; return true; }
        (meta, value) = (null!, null!);
        // On a miss, both out values are null despite their non-nullable types, so callers must
        // check the result before using them.
        return false;
    }

    /// <summary>
    /// Ids come in dictionary key order, which the dictionary does not promise matches the order of
    /// the initializer.
    /// </summary>
    public static IReadOnlyCollection<string> Ids => Channels.Keys;
}
