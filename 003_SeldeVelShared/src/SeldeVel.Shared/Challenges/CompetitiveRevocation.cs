/*
 * Classifies submission codes: a fixed set of rejection codes marks revocation, and one anchor
 * code identifies an authoritative revocation.
 */
namespace SeldeVel.Shared.Challenges;

public static class CompetitiveRevocation
{
    public const string AnchorCode = "ATTEMPT_REVOKED";

    public const string AnchorTerminalReason = "attempt_revoked";

    /// <summary>
    /// Comparison is ordinal, so codes that differ only in case do not match.
    /// </summary>
    private static readonly HashSet<string> RejectionCodes = new(
        new[] { "competitor_suspended", "competitive_epoch_stale", "attempt_not_eligible" },
        StringComparer.Ordinal);

    public static bool IsRevocationRejection(string code) => RejectionCodes.Contains(code);

    public static bool IsAuthoritativeAnchorCode(string code)
        => string.Equals(code, AnchorCode, StringComparison.Ordinal);
}
