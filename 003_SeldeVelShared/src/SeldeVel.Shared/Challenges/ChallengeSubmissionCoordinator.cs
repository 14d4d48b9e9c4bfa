/*
 * Queues a committed lap that improves the current mark as a submission in the local operation
 * outbox, and separately decides whether to start the transfer helper process. EnqueueAsync
 * validates the context and candidate, derives repeatable submission and operation ids from the
 * attempt, segment and lap ids, serializes a versioned JSON payload and writes it through
 * LocalActionOutbox inside a transaction. Because the ids are deterministic, the same lap always
 * maps to the same operation id, and a lap whose row already exists is reported as AlreadyQueued.
 * ActivateHelper does not depend on EnqueueAsync and only consults the injected launcher when the
 * caller says a start is due.
 */
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Shared.Challenges;

public sealed class ChallengeSubmissionCoordinator {
    private readonly ITransferHelperLauncher _launcher;
    public const string OperationKind = "challenge.lap.submit";
    private const string PayloadSchema = "seldevel-challenge-lap-submission-v1";

    public ChallengeSubmissionCoordinator(ITransferHelperLauncher launcher) => _launcher = launcher;

    /// <summary>
    /// Checks run in a fixed order: a null candidate returns NoCandidate before any validation, an
    /// invalid candidate throws before the improvement flag is looked at, and only a valid,
    /// improving candidate touches the database. Only the Enqueued and AlreadyQueued plans carry
    /// the operation and submission ids.
    /// </summary>
    public async Task<ChallengeSubmissionPlan> EnqueueAsync(SqliteConnection connection, ChallengeSubmissionContext context, ChallengeSubmissionCandidate? candidate, bool improvesCurrentMark) {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(context);
        if (candidate is null) return new(ChallengeSubmissionPlanKind.NoCandidate, null, null);
        Validate(context, candidate);
        if (!improvesCurrentMark) return new(ChallengeSubmissionPlanKind.NotImproving, null, null);
        var submissionId = DeriveId("submission", candidate);
        var operationId = DeriveId("operation", candidate);
        // ParticipantGeneration and CaptureSequence are written as strings, while the lap time and
        // finish ticks stay numeric; the submission id placed here is the same deterministic value
        // returned in the plan.
        var payload = JsonSerializer.Serialize(new {
            schema = PayloadSchema,
            attemptId = candidate.AttemptId,
            participantGeneration = context.ParticipantGeneration.ToString(),
            segmentId = candidate.SegmentId,
            lapId = candidate.LapId,
            clientSubmissionId = submissionId,
            captureSequence = candidate.CaptureSequence.ToString(),
            lapTimeMs = candidate.LapTimeMs,
            computedFinishUtcTicks = candidate.ComputedFinishUtcTicks,
            payloadDigestSha256 = candidate.PayloadDigestSha256,
            fileDigestSha256 = candidate.FileDigestSha256,
            relativePath = candidate.RelativePath
        });
        var operation = LocalActionOutbox.PendingOperation.Create(context.AccountId, operationId, OperationKind,
            candidate.LapId.ToString("D"), payload, context.ServiceOrigin, candidate.CommittedAtUtc);
        await LocalActionOutbox.InitializeWriterAsync(connection).ConfigureAwait(false);
        // The count is taken before the enqueue so the result can tell a first write from a
        // repeat; it matches on account, kind and the derived operation id, with GUIDs in "D"
        // form.
        var exists = await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM LocalOperationOutbox
            WHERE AccountId=@AccountId AND OperationKind=@OperationKind AND OperationId=@OperationId;
            """, new {
            AccountId = context.AccountId.ToString("D"),
            OperationKind,
            OperationId = operationId.ToString("D")
        }).ConfigureAwait(false) > 0;
        // The enqueue still runs when a matching row was counted; the returned plan kind depends
        // only on that earlier count.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        await LocalActionOutbox.EnqueueOperationAsync(connection, transaction, operation).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
        return new(exists ? ChallengeSubmissionPlanKind.AlreadyQueued : ChallengeSubmissionPlanKind.Enqueued, operationId, submissionId);
    }

    /// <summary>
    /// A false result from TryStart is reported as AlreadyRunningOrBusy; the launcher does not
    /// distinguish the two.
    /// </summary>
    public TransferHelperActivation ActivateHelper(bool due) {
        if (!due) return TransferHelperActivation.NotDue;
        return _launcher.TryStart() ? TransferHelperActivation.Started : TransferHelperActivation.AlreadyRunningOrBusy;
    }

    /// <summary>
    /// Hashes a purpose-tagged path of the three candidate ids and keeps the first 16 bytes, so
    /// "submission" and "operation" give different but repeatable GUIDs for the same lap.
    /// </summary>
    public static Guid DeriveId(string purpose, ChallengeSubmissionCandidate candidate) {
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            $"seldevel/{purpose}/{candidate.AttemptId:D}/{candidate.SegmentId:D}/{candidate.LapId:D}"))[..16];
        // Forces the version nibble to 5: for example 0xA7 becomes (0xA7 & 0x0f) | 0x50 = 0x57.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x50);
        // Forces the top two bits to 10, the RFC 4122 variant: for example 0xFF becomes (0xFF &
        // 0x3f) | 0x80 = 0xBF.
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        // Big-endian reading keeps the bytes in text order, so the version digit set above appears
        // where RFC 4122 places it.
        return new Guid(bytes, bigEndian: true);
    }

    private static void Validate(ChallengeSubmissionContext context, ChallengeSubmissionCandidate candidate) {
        // The service origin must already be in normalized form. The relative path is rejected
        // when blank, fully qualified, or when any segment split on either slash is empty, "." or
        // "..", so "laps//a.bin", "/laps" and "laps/../x" all fail.
        if (context.AccountId == Guid.Empty || context.ParticipantGeneration < 0 || ApiServiceOrigin.Normalize(context.ServiceOrigin) != context.ServiceOrigin ||
            candidate.AttemptId == Guid.Empty || candidate.SegmentId == Guid.Empty || candidate.LapId == Guid.Empty || candidate.CaptureSequence <= 0 ||
            candidate.LapTimeMs <= 0 || !CanonicalUtcTicks.IsCanonical(candidate.ComputedFinishUtcTicks) || !Hex64(candidate.PayloadDigestSha256) || !Hex64(candidate.FileDigestSha256) ||
            string.IsNullOrWhiteSpace(candidate.RelativePath) || Path.IsPathFullyQualified(candidate.RelativePath) || candidate.RelativePath.Split('/', '\\').Any(part => part is "" or "." or "..")) {
            throw new ArgumentException("A complete committed-lap submission candidate is required.");
        }
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase digits are rejected.
    /// </summary>
    private static bool Hex64(string value) => value is not null && value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

/// <summary>
/// Success means only that a process handle was returned; the handle is disposed at once and the
/// worker itself is not tracked.
/// </summary>
public sealed class TransferWorkerProcessLauncher : ITransferHelperLauncher {
    private readonly string _executablePath;
    private readonly string _root;
    public TransferWorkerProcessLauncher(string executablePath, string root) { _executablePath = executablePath; _root = root; }
    public bool TryStart() {
        using var process = TransferWorkerLauncher.TryLaunch(_executablePath, _root);
        return process is not null;
    }
}
