namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// One place defining what "the electric store" looks like on the bus, so displays do not each
/// re-derive it.
///
/// Simulators that publish none of it must say <em>unavailable</em>, never a manufactured reading,
/// which is why <see cref="FrameHasStore"/> requires an actually-published store.
/// </summary>
public static class ElectricEnergy
{
    /// <summary>True when this simulator published an electric store the frame can actually report.</summary>
    public static bool FrameHasStore(TelemetryFrame frame) =>
        frame.ErsPowerLevel > 0 || frame.KersCharge > 0.01f ||
        frame.KersInput > 0f || frame.KersCurrentKJ > 0.01f;

    /// <summary>Charge fraction clamped to [0,1] so a bad gauge cannot render "142%".</summary>
    public static float Charge01(TelemetryFrame frame) => Math.Clamp(frame.KersCharge, 0f, 1f);

    /// <summary>
    /// Names what the bar is showing — ERS, P2P or battery — so the bar is never an unexplained
    /// progress value.
    /// </summary>
    public static string KindLabel(bool hasErs, bool hasBoost) =>
        hasErs ? "ERS" : hasBoost ? "P2P" : "Batería";

    /// <summary>"73.2%" from a charge fraction, clamped to [0,1].</summary>
    public static string FormatPct(float charge01)
    {
        // For example, 0.732 gives "73.2%" and 1.42 gives "100.0%".
        if (charge01 < 0f) charge01 = 0f; if (charge01 > 1f) charge01 = 1f;
        return $"{charge01 * 100f:0.0}%";
    }

    /// <summary>"+2.0%" / "−3.0%" / "0.0%" — a small signed change, stable about zero.</summary>
    public static string FormatDelta(float delta01)
    {
        // Deltas under 0.05 percentage points print as plain "0.0%", so a tiny change never
        // renders as "+0.0%" or "−0.0%".
        if (Math.Abs(delta01) < 0.0005f) return "0.0%";
        var pct = Math.Abs(delta01) * 100f;
        // The negative sign is the typographic minus "−", not an ASCII hyphen.
        return delta01 > 0f ? $"+{pct:0.0}%" : $"−{pct:0.0}%";
    }
}
