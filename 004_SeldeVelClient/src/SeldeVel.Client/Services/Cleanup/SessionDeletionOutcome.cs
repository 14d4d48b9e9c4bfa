/*
 * Record pairing a session deletion outcome kind with an optional code.
 */
namespace SeldeVel.Client.Services.Cleanup;

public sealed record SessionDeletionOutcome(SessionDeletionOutcomeKind Kind, string? Code = null);
