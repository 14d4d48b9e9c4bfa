/*
 * Pairs a named derived channel with its required expression text.
 */
namespace SeldeVel.Shared.Telemetry.Analysis;

public sealed class MathChannelExpr
{
    public required string Name { get; init; }       // power_w, slip_ratio_fl, etc.
    public required string Expression { get; init; }
}
