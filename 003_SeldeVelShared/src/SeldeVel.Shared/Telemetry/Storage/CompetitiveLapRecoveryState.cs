/*
 * Explicit values 0-3 pin each state's number; Durable is the zero default.
 */
namespace SeldeVel.Shared.Telemetry.Storage;

public enum CompetitiveLapRecoveryState
{
    Durable = 0,
    Recovered = 1,
    Pending = 2,
    Unrecoverable = 3
}
