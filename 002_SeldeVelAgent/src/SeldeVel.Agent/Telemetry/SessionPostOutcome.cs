/*
 * Possible results of posting a telemetry session.
 */
namespace SeldeVel.Agent.Telemetry;

public enum SessionPostOutcome
{
    Success, Duplicate, Suppressed, Unauthorized, Retryable, PermanentFailure
}
