using SeldeVel.Shared.Telemetry.Analysis;
using SeldeVel.Shared.Telemetry;
namespace SeldeVel.Client.Services.Social;

/// <summary>
/// The value form of an overlay reference -- what the analysis UI needs to
/// DRAW one ghost, detached from how the lap was stored. Pure-module vocabulary only
/// (shared telemetry pack/frame plus the Client's own plan), so this seam is testable
/// with no WPF and no ScottPlot.
/// </summary>
public sealed record SavedOverlaySpec(
    string Label,
    IReadOnlyList<TelemetryFrameSlim> Frames,
    IReadOnlySet<string> Channels,
    bool HasDriverInputs,
    bool HasGear)
{
    /// <summary>One saved lap as an overlay reference, through its drawable plan --
    /// <c>null</c> when the stored frames draw nothing.</summary>
    public static SavedOverlaySpec? For(OpenedSavedLap? saved, ReferenceOverlayPlan plan)
        => saved is null ? null : ForPack(saved.Pack, plan);

    /// <summary>
    /// Seam form: the reference's verified frames straight from the pack (the trust
    /// boundary), channels and availability from its plan. <c>null</c> when either is
    /// absent or the plan draws nothing (verify-first draws nothing).
    /// </summary>
    public static SavedOverlaySpec? ForPack(ReferenceLapPack? pack, ReferenceOverlayPlan? plan)
        => pack is not null && plan is not null && plan.Drawable
            ? new SavedOverlaySpec(
                pack.Label,
                pack.Frames,
                plan.Channels,
                HasDriverInputs: plan.Channels.Overlaps(["throttle", "brake", "steering"]),
                HasGear: plan.Channels.Contains("gear"))
            : null;
}
