using System.Text.Json.Serialization;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// A session the bounded cleanup may dispose.
/// </summary>
public sealed record SessionCleanupCandidate(Guid SessionId, DateTimeOffset ClosedAtUtc, SessionProvenance Provenance);

/// <summary>A session the admin query considered and excluded, and why.</summary>
public sealed record SessionCleanupExclusion(Guid SessionId, string Reason);

/// <summary>Everything the parent and operator need to reason about one cleanup request.</summary>
public sealed record SessionCleanupCandidateSet(
    IReadOnlyList<SessionCleanupCandidate> Candidates,
    IReadOnlyList<SessionCleanupExclusion> Excluded);

/// <summary>What a partial disposal left behind, with the reason it could not be removed.</summary>
public sealed record PurgeResidue([property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("target")] string Target, [property: JsonPropertyName("reason")] string Reason);

/// <summary>The outcome of one disposal attempt, whichever path performed it.</summary>
public sealed record SessionPurgeResult(PurgeStatus Status, string? Reason, IReadOnlyList<PurgeResidue> Residue)
{
    /// <summary>
    /// Builds a result that left nothing behind. Residue is an empty array rather than null, so
    /// callers can enumerate it without a check; Reason stays null unless given. Use the
    /// constructor when a disposal leaves residue.
    /// </summary>
    public static SessionPurgeResult Of(PurgeStatus status, string? reason = null) =>
        new(status, reason, Array.Empty<PurgeResidue>());
}
