/*
 * Four cancel results, including a local-only cancellation and NotFound.
 */
namespace SeldeVel.Client.Services.Social;

public enum CancelOutcome
{
    Cancelled,
    CancelledLocalOnly,
    NotCancellable,
    NotFound
}
