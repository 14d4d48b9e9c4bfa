/*
 * Defines immutable records for session deletion state: request results, remote outcomes, deletion
 * receipts and marks, sync cursors, and a barrier whose kind decides whether a session's upload is
 * blocked.
 */
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Shared.Telemetry.Storage;

public sealed record SessionDeletionRequestResult(DeletionRequestOutcome Outcome, SessionDeletionOperation Operation, string? Reason = null);

public sealed record RemoteOutcome(RemoteOutcomeKind Kind, long? Sequence = null, string? ReceiptJson = null, TimeSpan? RetryAfter = null, string? Error = null);

public sealed record RemoteDeletionReceipt(SessionOwnerScope Scope, Guid SessionId, long Sequence, Guid? OperationId, string Source, DateTimeOffset RecordedAtUtc);

public sealed record RemoteDeletionMark(Guid SessionId, long Sequence, Guid? OperationId = null);

public sealed record DeletionSyncCursor(SessionOwnerScope Scope, string Cursor, long LastSequence, DateTimeOffset UpdatedAtUtc);

public sealed record SessionBarrier(SessionBarrierKind Kind, SessionDeletionOperation? Operation, RemoteDeletionReceipt? Receipt)
{
    /// <summary>
    /// Shared instance with kind None and no operation or receipt, so its BlocksUpload is false.
    /// </summary>
    public static SessionBarrier Clear { get; } = new(
        SessionBarrierKind.None,
        null,
        null);

    /// <summary>
    /// Any kind other than None blocks upload, even when Operation and Receipt are both null.
    /// </summary>
    public bool BlocksUpload => Kind != SessionBarrierKind.None;
}
