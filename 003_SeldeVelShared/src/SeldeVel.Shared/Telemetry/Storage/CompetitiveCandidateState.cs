/*
 * Explicit values 0-4 fix each state's number regardless of declaration order.
 */
namespace SeldeVel.Shared.Telemetry.Storage;

public enum CompetitiveCandidateState
{
    Durable = 0,
    Queued = 1,
    Rejected = 2,
    Admitted = 3,
    NotImproved = 4
}
