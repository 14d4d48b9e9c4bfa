/*
 * Drives a queued challenge lap submission through a saved stage machine. ProcessAsync loads the
 * stored state for the outbox operation and checks the payload, the stored lap file and the
 * attempt against the recorded identity. It then loops over the stages: export, reservation
 * through the transport, upload, setup upload and registration. Payload or identity mismatches
 * quarantine the operation rather than retrying it.
 */
namespace SeldeVel.TransferWorker;

using System.Net.Http.Headers;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// ProcessAsync compares saved state against these exact strings, so changing one leaves already
/// saved rows unmatched, and they fall to the default Diagnostic branch.
/// </summary>
public static class ChallengeTransferStages
{
    public const string New = "new";
    public const string Exported = "exported";
    public const string Reserved = "reserved";
    public const string Uploaded = "uploaded";
    public const string Done = "done";
    public const string Quarantined = "quarantined";
}

public sealed partial class ChallengeLapTransferService
{
    // Moves one queued lap through export, reservation, upload (and its setup copy) to the registered decision.
    // Each stage is saved before the next begins, so a later run resumes where this one stopped.
    private async Task<ChallengeTransferStep> ProcessAsync(
        SqliteConnection db, LocalActionOutbox.PendingOperation operation, string token, CancellationToken ct)
    {
        var identity = SubmissionPayload.TryParse(operation.PayloadJson);
        var state = await LoadStateAsync(db, operation.OperationId).ConfigureAwait(false);
        // An unparsable payload still gets a quarantine record; without saved state it is keyed by
        // the operation id with empty attempt and lap ids.
        if (identity is null)
            return await QuarantineAsync(db, state ?? Fresh(operation.OperationId, Guid.Empty, Guid.Empty), "payload_invalid").ConfigureAwait(false);
        state ??= Fresh(operation.OperationId, identity.AttemptId, identity.LapId);
        // A quarantined operation is never retried here; it stays in the outbox.
        if (state.Stage == ChallengeTransferStages.Quarantined) return ChallengeTransferStep.Diagnostic;
        if (state.Stage == ChallengeTransferStages.Done)
        {
            // A state already at Done only needs its outbox row completed, which covers a run that
            // stopped between finishing and completing.
            await LocalActionOutbox.CompleteOperationAsync(db, operation).ConfigureAwait(false);
            return ChallengeTransferStep.Completed;
        }
        // Backoff set by an earlier failure: the lap is skipped until the clock reaches
        // NextAttemptAtUtc.
        if (state.NextAttemptAtUtc is { } next && _clock() < next) return ChallengeTransferStep.Deferred;

        var file = await _store.GetCompetitiveLapFileAsync(identity.AttemptId, identity.SegmentId, identity.LapId).ConfigureAwait(false);
        // Every identity field recorded in the payload must match the stored lap file exactly,
        // including both digests, path, capture sequence and participant generation; any
        // difference quarantines.
        if (file is null || file.FileDigestSha256 != identity.FileDigest || file.PayloadDigestSha256 != identity.PayloadDigest
            || file.RelativePath != identity.RelativePath || file.CaptureSequence != identity.CaptureSequence
            || file.ParticipantGeneration != identity.ParticipantGeneration)
            return await QuarantineAsync(db, state, "committed_lap_mismatch").ConfigureAwait(false);
        var attempt = await _store.GetCompetitiveAttemptAsync(identity.AttemptId).ConfigureAwait(false);
        // The attempt must belong to the account read from the session token, otherwise the lap is
        // quarantined.
        if (attempt is null || attempt.AccountId != _options.AccountId)
            return await QuarantineAsync(db, state, "attempt_unknown").ConfigureAwait(false);

        // Each pass handles one stage. New, Exported and Reserved move state forward and loop
        // again. Uploaded always returns. Any unrecognised stage string returns Diagnostic.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            ChallengeTransferStep? step;
            switch (state.Stage)
            {
                case ChallengeTransferStages.New:
                    (step, var exported) = await ExportAsync(db, state, file, identity, ct).ConfigureAwait(false);
                    // A non-null step from ExportAsync ends this call; only a null step carries an
                    // exported state forward.
                    if (step is { } exportStep) return exportStep;
                    state = exported!;
                    break;
                case ChallengeTransferStages.Exported:
                    // Deterministic per round; a new round follows an expired reservation.
                    var reserve = await _transport.ReserveAsync(
                        ReserveKey(state.OperationId, state.Round), state.ExportSizeBytes!.Value, state.ExportDigest!, token, ct).ConfigureAwait(false);
                    // A non-2xx status, or a reply lacking a parsable artifactId or expiresAtUtc,
                    // is treated as the same reserve failure.
                    if (!reserve.Success || !Guid.TryParse(reserve.DataString("artifactId"), out var artifactId)
                        || !DateTimeOffset.TryParse(reserve.DataString("expiresAtUtc"), out var expires))
                        return await HandleTransportFailureAsync(db, state, reserve, "reserve").ConfigureAwait(false);
                    // A new reservation clears upload progress, failure count, backoff and
                    // diagnostic, and is saved before the upload so a restart resumes at Reserved
                    // with this artifact id.
                    state = state with
                    {
                        Stage = ChallengeTransferStages.Reserved, ArtifactId = artifactId, ReservationExpiresAtUtc = expires,
                        UploadStarted = false, Failures = 0, NextAttemptAtUtc = null, Diagnostic = null
                    };
                    await SaveAsync(db, state).ConfigureAwait(false);
                    break;
                case ChallengeTransferStages.Reserved:
                    (step, var uploaded) = await UploadAsync(db, state, token, ct).ConfigureAwait(false);
                    if (step is { } uploadStep) return uploadStep;
                    state = uploaded!;
                    break;
                case ChallengeTransferStages.Uploaded:
                    // The setup copy must succeed before registration; its artifact id is passed
                    // on to RegisterAsync.
                    var (setupStep, setupArtifactId) = await EnsureSetupUploadedAsync(db, state, file, identity, token, ct).ConfigureAwait(false);
                    if (setupStep is { } setupResult) return setupResult;
                    return await RegisterAsync(db, operation, state, file, identity, attempt, setupArtifactId, token, ct).ConfigureAwait(false);
                default:
                    return ChallengeTransferStep.Diagnostic;
            }
        }
    }
}
