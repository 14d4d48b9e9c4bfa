using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.Services;

/// <summary>
/// The gate an imported reference lap (a file, a challenge lap) passes before the analysis
/// workspace draws it: a pack without a lap is refused; the channels named absent are kept once each.
/// </summary>
public static class ReferencePackIntake
{
    public sealed record Accepted(ReferenceLapPack Pack, IReadOnlyList<string> AbsentChannelIds);

    public static Accepted? Accept(ReferenceLapPack? pack, IReadOnlyList<string>? absentChannelIds)
    {
        if (pack is null || pack.Frames is not { Count: > 0 } frames) return null;
        if (frames.Any(frame => !float.IsFinite(frame.DistanceNorm) || !float.IsFinite(frame.DistanceMeters))) return null;
        var absent = (absentChannelIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new Accepted(pack, absent);
    }
}
