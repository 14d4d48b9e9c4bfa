/*
 * Maps a server's submission reply to a disposition plus a reason string. Classify trusts the body
 * state on status 200 or 201 and otherwise falls back to the HTTP status. Rejected bodies go
 * through ClassifyRejection, where attempt-ending codes outrank all others. Failures with no reply
 * have their own fixed classification, and Backoff gives the delay before another try.
 */
namespace SeldeVel.Shared.Challenges;

public sealed record ServerSubmissionResponse(
    int HttpStatus,
    string? Code,
    string? State,
    IReadOnlyList<string> RejectionCodes,
    IReadOnlyList<string> PendingCodes);

public sealed record SubmissionDecision(SubmissionDisposition Disposition, string Reason);

public static class SubmissionOutcomeClassifier
{
    /// <summary>
    /// Rejection codes that end the whole attempt rather than a single submission; they are matched
    /// case-sensitively.
    /// </summary>
    private static readonly HashSet<string> AttemptTerminal = new(StringComparer.Ordinal)
    {
        "attempt_not_eligible",
        "participant_generation_stale",
        "competitive_epoch_stale",
        "competitor_suspended",
        "challenge_not_accepting",
        "profile_not_qualified",
        "profile_not_accepted_by_rule",
        "receive_window_closed",
        "bytes_after_receive_window"
    };

    public static SubmissionDecision Classify(ServerSubmissionResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // A null or unrecognised state on a success status falls through to the status mapping,
        // where 200 and 201 reach the default KeepPendingDiagnostic arm.
        if ((response.HttpStatus is 200 or 201) && response.State is not null)
        {
            // Pending states use the first pending code as the reason, or the state name itself
            // when there are no pending codes.
            SubmissionDecision? decision = response.State switch
            {
                "admitted" => new(SubmissionDisposition.Admitted, "admitted"),
                "rejected" => ClassifyRejection(response.RejectionCodes),
                "validating" or "awaiting_artifact" or "registered" => new(
                    SubmissionDisposition.RetrySame,
                    response.PendingCodes.Count > 0 ? response.PendingCodes[0] : response.State),
                _ => null
            };
            if (decision is not null)
                return decision;
        }
        // Arm order matters. 429 and 503 are caught before the >= 500 arm so they can carry the
        // server's code, while any other 5xx reports http_NNN, for example http_502. A 409 with
        // IDEMPOTENCY_CONFLICT is kept pending, and any other 409 is retried.
        return response.HttpStatus switch
        {
            429 or 503 => new(SubmissionDisposition.RetrySame, response.Code ?? $"http_{response.HttpStatus}"),
            >= 500 => new(SubmissionDisposition.RetrySame, $"http_{response.HttpStatus}"),
            409 when response.Code == "IDEMPOTENCY_CONFLICT" =>
                new(SubmissionDisposition.KeepPendingDiagnostic, "idempotency_conflict"),
            409 => new(SubmissionDisposition.RetrySame, response.Code ?? $"http_{response.HttpStatus}"),
            401 => new(SubmissionDisposition.KeepPendingDiagnostic, "unauthenticated"),
            400 or 402 or 403 or 404 =>
                new(SubmissionDisposition.KeepPendingDiagnostic, response.Code ?? $"http_{response.HttpStatus}"),
            _ => new(SubmissionDisposition.KeepPendingDiagnostic, response.Code ?? $"http_{response.HttpStatus}")
        };
    }

    /// <summary>
    /// Returns RecoverByIdentity with a fixed reason, for failures where no server reply exists to
    /// classify.
    /// </summary>
    public static SubmissionDecision ClassifyTransportFailure() =>
        new(SubmissionDisposition.RecoverByIdentity, "ambiguous_transport_failure");

    public static SubmissionDecision ClassifyRejection(IReadOnlyList<string> rejectionCodes)
    {
        ArgumentNullException.ThrowIfNull(rejectionCodes);
        // A terminal code anywhere in the list wins, and the reason is the first such code. For
        // example, ["mark_not_improved", "receive_window_closed"] yields TerminateAttempt with
        // receive_window_closed. Any code with the condition_mismatch: prefix also counts as
        // terminal.
        if (rejectionCodes.Any(code => AttemptTerminal.Contains(code) ||
                                       code.StartsWith("condition_mismatch:", StringComparison.Ordinal)))
        {
            return new(
                SubmissionDisposition.TerminateAttempt,
                rejectionCodes.First(code => AttemptTerminal.Contains(code) ||
                    code.StartsWith("condition_mismatch:", StringComparison.Ordinal)));
        }
        // NotImproved requires mark_not_improved to be the only code. Otherwise the first code
        // becomes the reason, and an empty list gives RejectedIndividually with the reason
        // rejected.
        return rejectionCodes.Count == 1 && rejectionCodes[0] == "mark_not_improved"
            ? new(SubmissionDisposition.NotImproved, "mark_not_improved")
            : new(SubmissionDisposition.RejectedIndividually,
                rejectionCodes.Count > 0 ? rejectionCodes[0] : "rejected");
    }

    public static TimeSpan Backoff(int failedAttempts)
    {
        // The delay is 30 s doubled per failure, with the exponent capped at 7: 0 gives 30 s and 3
        // gives 240 s. At 7 or more it is 3840 s, cut to the 3600 s ceiling, and negative counts
        // act as zero.
        var exponent = Math.Clamp(failedAttempts, 0, 7);
        return TimeSpan.FromSeconds(Math.Min(30 * Math.Pow(2, exponent), 3600));
    }
}
