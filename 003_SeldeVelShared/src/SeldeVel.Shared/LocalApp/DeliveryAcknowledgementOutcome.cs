namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// How the marketplace spoke disposes of a content-keyed delivery that read saved-confirmation
/// acknowledgement did not conclude. The acknowledgement path and the upload path share the one
/// planner, so they cannot disagree about when an item may stop being retried.
/// </summary>
public enum DeliveryAcknowledgementOutcome
{
    /// <summary>Retain the items; reading again later is the expected recovery (outage, 429,
    /// unexpected status, an unproven envelope or a contradicted forward account).</summary>
    Retryable = 4,

    /// <summary>The bearer grant is gone; reading again until it returns is the recovery.</summary>
    AuthenticationRequired = 1,

    /// <summary>The destination is still accepting the transfer and the device answered
    /// affirmatively; advancing the marketplace's persistent claimant cursor does not settle
    /// the local copy until the independently committed replacement reads back.</summary>
    UnboundService = 3,

    /// <summary>Relevant teams, championship membership or any other unresolved destination
    /// reference is no longer available for this account. No endpoint probes it further.</summary>
    SessionChanged = 2,

    /// <summary>The delivery is terminally expired for its declared destination; preserve it
    /// locally and stop using a stale callable resource for it.</summary>
    Terminal = 0,

    /// <summary>The exact target could not be proven; retain the items and inspect the response.</summary>
    InvalidResponse = 6,

    /// <summary>Non-accepted status for every other reason; retain it for diagnosis.</summary>
    Rejected = 5,

    /// <summary>The server confirmed the delivery's state; the queued acknowledgement is done.</summary>
    Completed = 7
}
