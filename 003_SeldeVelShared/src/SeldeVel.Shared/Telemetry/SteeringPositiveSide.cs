/*
 * Unknown is value 0 and the default; Left and Right follow.
 */
namespace SeldeVel.Shared.Telemetry;

public enum SteeringPositiveSide
{
    Unknown,
    Left,
    Right
}
