namespace SeldeVel.Agent.Telemetry.Providers.Ac;

/// <summary>
/// Single source of truth for converting Assetto Corsa's normalised spline
/// position into a lap distance in metres along the track.
/// </summary>
public static class AcLapDistance
{
    // Shortest spline length accepted as a plausible track.
    private const float MinTrackMeters = 100f;

    // Longest spline length accepted as a plausible track, so a corrupt
    // SplineLength cannot silently produce plausible data.
    private const float MaxTrackMeters = 50000f;

    /// <summary>
    /// Fail closed for non-finite spline fields. False also rejects an
    /// out-of-range position or an implausible track length rather than
    /// silently substituting a constant.
    /// </summary>
    public static bool TryResolve(
        float normalizedPosition,
        float splineLengthMeters,
        out float meters)
    {
        meters = 0f;

        // NaN fails every comparison below, so without this check a NaN position would pass the
        // range test and reach the multiply.
        if (!float.IsFinite(normalizedPosition) ||
            !float.IsFinite(splineLengthMeters))
        {
            return false;
        }

        if (normalizedPosition < 0f || normalizedPosition > 1f)
        {
            return false;
        }

        if (splineLengthMeters < MinTrackMeters ||
            splineLengthMeters > MaxTrackMeters)
        {
            return false;
        }

        // Both ends are inclusive, so the result spans 0 to the full spline length; for example,
        // 0.25 on a 4000 m spline gives 1000 m.
        meters = normalizedPosition * splineLengthMeters;
        return true;
    }
}
