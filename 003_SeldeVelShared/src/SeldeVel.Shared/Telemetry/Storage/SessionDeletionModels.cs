/*
 * Immutable records describing a session deletion: the request's inputs, and an operation that
 * adds phase and retry tracking.
 */
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Only the first five values are required; cutoff, batch, entry, expected close time and
/// fingerprint default to null.
/// </summary>
public sealed record SessionDeletionRequest(
    SessionOwnerScope Scope,
    Guid SessionId,
    Guid OperationId,
    DeletionReason Reason,
    bool RemoteRequired,
    DateTimeOffset? CutoffUtc = null,
    Guid? BatchId = null,
    Guid? EntryId = null,
    DateTimeOffset? ExpectedClosedAtUtc = null,
    string? TokenFingerprint = null);

public sealed record SessionDeletionOperation(
    SessionOwnerScope Scope,
    Guid SessionId,
    Guid OperationId,
    DeletionReason Reason,
    bool RemoteRequired,
    DeletionPhase Phase,
    string WaitReason,
    DateTimeOffset? CutoffUtc,
    Guid? BatchId,
    Guid? EntryId,
    DateTimeOffset? ExpectedClosedAtUtc,
    int Attempts,
    string? LastResult,
    string? LastError,
    DateTimeOffset? NextAttemptUtc,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string? TokenFingerprint,
    long? RemoteSequence,
    string? ContentDigest,
    bool ReserveUnuploaded)
{
    /// <summary>
    /// True only when remote deletion is required and the phase is Intent or RemoteInFlight; any
    /// other phase, or RemoteRequired false, gives false.
    /// </summary>
    public bool IsPendingSync => RemoteRequired && Phase is DeletionPhase.Intent or DeletionPhase.RemoteInFlight;
}
