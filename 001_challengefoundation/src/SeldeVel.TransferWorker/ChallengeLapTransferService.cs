/*
 * Moves queued challenge lap submissions from the local outbox to the server through a resumable
 * state machine kept in SQLite. RunOnceAsync confirms the session, lists pending outbox operations
 * and passes each one to ProcessAsync. ExportAsync, UploadAsync and RegisterAsync each advance a
 * ChallengeLapTransfers row and save it after every step, so a restarted run resumes from the last
 * saved stage. A setup copy embedded in the lap evidence gets its own ChallengeSetupTransfers row
 * in EnsureSetupUploadedAsync, which returns the setup artifact id that RegisterAsync can cite.
 * Failures end in DeferAsync (backoff), WaitForValidationAsync (short wait) or QuarantineAsync
 * (parked row), and every save requires SQLite synchronous=FULL.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.TransferWorker;

/// <summary>
/// Explicit worker only. Export/reserve/upload are durable local checkpoints; the outbox operation
/// is completed only after the server answers the final registration.
/// </summary>
public sealed partial class ChallengeLapTransferService
{
    /// <summary>
    /// Supplies the database path, account id, service origin and batch size; Validate is called on
    /// it in the constructor.
    /// </summary>
    private readonly ArtifactTransferOptions _options;
    /// <summary>
    /// Source of committed lap data and competitive candidates; export, registration and
    /// re-queueing all read from or write to it.
    /// </summary>
    private readonly LapTelemetryStore _store;
    private readonly IChallengeTransferTransport _transport;
    /// <summary>
    /// Built in the constructor and passed only to CompetitiveSubmissionQueue.EnqueueNextAsync when
    /// a decision requires the next candidate.
    /// </summary>
    private readonly ChallengeSubmissionCoordinator _coordinator;
    /// <summary>
    /// Absolute directory that holds the .mpwlap and .mpwsetup export files, each named from the
    /// lap id.
    /// </summary>
    private readonly string _exportDirectory;
    /// <summary>
    /// Time source for reservation expiry checks, backoff deadlines and UpdatedAtUtc stamps; it can
    /// be injected so time-dependent branches can be driven deterministically.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>
    /// Maximum number of outbox operations listed per run. It is separate from the batch budget,
    /// because diagnostic outcomes do not use up budget and can still be scanned past.
    /// </summary>
    private const int ScanWindow = 64;

    /// <summary>
    /// One row per outbox operation, keyed by OperationId. Stage moves new → exported → reserved →
    /// uploaded → done, and may end in quarantined. Round counts expired reservations,
    /// UploadStarted records that an upload request may have reached the server, and Failures with
    /// NextAttemptAtUtc holds the backoff.
    /// </summary>
    private const string StateSchema = """
        CREATE TABLE IF NOT EXISTS ChallengeLapTransfers (
            OperationId TEXT PRIMARY KEY NOT NULL,
            AttemptId TEXT NOT NULL,
            LapId TEXT NOT NULL,
            Stage TEXT NOT NULL CHECK(Stage IN ('new','exported','reserved','uploaded','done','quarantined')),
            Round INTEGER NOT NULL DEFAULT 0,
            ExportPath TEXT NULL,
            ExportSizeBytes INTEGER NULL,
            ExportDigest TEXT NULL,
            ArtifactId TEXT NULL,
            ReservationExpiresAtUtc TEXT NULL,
            UploadStarted INTEGER NOT NULL DEFAULT 0,
            Failures INTEGER NOT NULL DEFAULT 0,
            NextAttemptAtUtc TEXT NULL,
            Diagnostic TEXT NULL,
            UpdatedAtUtc TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Setup transfer state keyed by the same OperationId as the lap row. Its stages stop at
    /// 'uploaded'; setup failures are written to the lap row, so this CHECK has no 'quarantined' or
    /// 'done'.
    /// </summary>
    private const string SetupStateSchema = """
        CREATE TABLE IF NOT EXISTS ChallengeSetupTransfers (
            OperationId TEXT PRIMARY KEY NOT NULL,
            Stage TEXT NOT NULL CHECK(Stage IN ('new','exported','reserved','uploaded')),
            Round INTEGER NOT NULL DEFAULT 0,
            ExportPath TEXT NULL,
            ArtifactId TEXT NULL,
            ReservationExpiresAtUtc TEXT NULL,
            UploadStarted INTEGER NOT NULL DEFAULT 0,
            UpdatedAtUtc TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Fails fast when the options are invalid or the export directory is relative. Without a clock
    /// argument it uses DateTimeOffset.UtcNow.
    /// </summary>
    public ChallengeLapTransferService(
        ArtifactTransferOptions options,
        LapTelemetryStore store,
        IChallengeTransferTransport transport,
        string exportDirectory,
        Func<DateTimeOffset>? clock = null)
    {
        _options = options;
        options.Validate();
        // Export paths are combined with this directory and stored in the state rows, so a
        // relative directory would resolve differently if the working directory changed between
        // runs.
        if (!Path.IsPathFullyQualified(exportDirectory))
            throw new ArgumentException("An absolute export directory is required.", nameof(exportDirectory));
        _store = store;
        _transport = transport;
        _exportDirectory = exportDirectory;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _coordinator = new ChallengeSubmissionCoordinator(new AlreadyRunningLauncher());
    }

    /// <summary>
    /// Runs one pass over the outbox and returns counts of completed, deferred and diagnostic
    /// operations, plus whether the run halted. With no valid session it returns (0, 0, 0, Halted:
    /// true) without touching the database.
    /// </summary>
    public async Task<ChallengeTransferRun> RunOnceAsync(CancellationToken cancellationToken = default)
    {
        var session = await ReadSessionAsync(cancellationToken).ConfigureAwait(false);
        if (session is null)
            return new ChallengeTransferRun(0, 0, 0, Halted: true);

        // The database file's directory must exist before SQLite can create the file at
        // DatabasePath.
        Directory.CreateDirectory(Path.GetDirectoryName(_options.DatabasePath)!);
        await using var db = new SqliteConnection($"Data Source={_options.DatabasePath}");
        await db.OpenAsync(cancellationToken).ConfigureAwait(false);
        await LocalActionOutbox.InitializeWriterAsync(db).ConfigureAwait(false);
        // Creates the lap state table when needed; the setup table is created separately in
        // EnsureSetupUploadedAsync.
        await db.ExecuteAsync(StateSchema).ConfigureAwait(false);

        var completed = 0;
        var deferred = 0;
        var diagnostics = 0;
        var halted = false;
        var operations = await LocalActionOutbox.ListOperationsAsync(
            db, _options.AccountId, ChallengeSubmissionCoordinator.OperationKind, ScanWindow, _options.ServiceOrigin).ConfigureAwait(false);
        // Only Completed and Deferred outcomes decrement the budget. With BatchSize 2 and outcomes
        // Diagnostic, Deferred, Diagnostic, Completed, all four are processed and the loop stops
        // on budget before a fifth.
        var budget = _options.BatchSize;
        foreach (var operation in operations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (budget <= 0) break;
            // The session is read again before each operation. Any change in token or subject
            // since the run began (tuple equality compares both) halts the run, so no request goes
            // out under a different session.
            var before = await ReadSessionAsync(cancellationToken).ConfigureAwait(false);
            if (before != session)
            {
                halted = true;
                break;
            }
            var outcome = await ProcessAsync(db, operation, session.Value.Token, cancellationToken).ConfigureAwait(false);
            // Diagnostic covers quarantines and kept-pending diagnostics; they are counted but do
            // not spend budget.
            if (outcome == ChallengeTransferStep.Diagnostic) diagnostics++;
            else
            {
                budget--;
                if (outcome == ChallengeTransferStep.Completed) completed++;
                else if (outcome == ChallengeTransferStep.Deferred) deferred++;
                else { halted = true; break; }
            }
        }
        return new ChallengeTransferRun(completed, deferred, diagnostics, halted);
    }

    /// <summary>
    /// Read-only lookup of one operation's lap transfer state; returns null when no row exists yet.
    /// It creates the table first so the query cannot fail on a new database.
    /// </summary>
    public async Task<ChallengeTransferState?> GetStateAsync(Guid operationId)
    {
        await using var db = new SqliteConnection($"Data Source={_options.DatabasePath}");
        await db.OpenAsync().ConfigureAwait(false);
        await db.ExecuteAsync(StateSchema).ConfigureAwait(false);
        return await LoadStateAsync(db, operationId).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes or re-checks the .mpwlap export for a lap. A null Step with a new state means
    /// continue to the next stage; a non-null Step means stop with that outcome and a null state.
    /// </summary>
    private async Task<(ChallengeTransferStep? Step, ChallengeTransferState? State)> ExportAsync(
        SqliteConnection db, ChallengeTransferState state, CompetitiveLapFileRecord file,
        SubmissionPayload identity, CancellationToken ct)
    {
        var path = Path.Combine(_exportDirectory, identity.LapId.ToString("N") + ".mpwlap");
        // The export context comes from the "exportAudit" property of the evidence; if it is
        // missing or the JSON is malformed, the row is quarantined before any file is touched.
        var context = ParseContext(file.EvidenceJson);
        if (context is null)
            return (await QuarantineAsync(db, state, "export_context_invalid").ConfigureAwait(false), null);

        ExportedLapArtifact? exported = null;
        // An existing file (for example from a crash after export but before the save) is reused
        // only if it decodes and its header ExportId equals the one derived from this lap id. Any
        // other existing file quarantines the row rather than being overwritten.
        if (File.Exists(path))
        {
            try
            {
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                var read = await LapArtifactCodec.ReadAsync(stream, null, ct, null).ConfigureAwait(false);
                // Size, digest and decoded byte count recorded in the state come from the file as
                // it is on disk, so the upload later checks against these values.
                if (read.CanInterpret && read.Header?.ExportId == CompetitiveLapExporter.ExportIdFor(identity.LapId))
                    exported = new ExportedLapArtifact(path, new FileInfo(path).Length, read.DigestSha256,
                        read.Header!.ExportId, read.DecodedBytes);
            }
            catch (InvalidDataException)
            {
            }
            if (exported is null)
                return (await QuarantineAsync(db, state, "export_file_unreadable").ConfigureAwait(false), null);
        }
        else
        {
            try
            {
                // With no file on disk, the committed lap is read from the store and exported to
                // the path. The listed exception types mean the stored lap cannot be exported, so
                // retrying would not help and the row is quarantined.
                exported = await CompetitiveLapExporter.ExportAsync(
                    await _store.ReadCommittedCompetitiveLapAsync(file, ct).ConfigureAwait(false),
                    context, identity.LapId, identity.LapTimeMs, path, ct, file.ChannelMask).ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or InvalidOperationException or ArgumentException)
            {
                return (await QuarantineAsync(db, state, "committed_lap_unexportable").ConfigureAwait(false), null);
            }
        }

        // Reaching exported clears any earlier backoff and diagnostic, so the next stage starts
        // with a zero failure count.
        state = state with
        {
            Stage = "exported", ExportPath = exported.Path, ExportSizeBytes = exported.SizeBytes,
            ExportDigest = exported.DigestSha256, Failures = 0, NextAttemptAtUtc = null, Diagnostic = null
        };
        await SaveAsync(db, state).ConfigureAwait(false);
        return (null, state);
    }

    /// <summary>
    /// Uploads the lap export into the reserved artifact. As in ExportAsync, a null Step returns
    /// the advanced state and a non-null Step ends this operation's turn.
    /// </summary>
    private async Task<(ChallengeTransferStep? Step, ChallengeTransferState? State)> UploadAsync(
        SqliteConnection db, ChallengeTransferState state, string token, CancellationToken ct)
    {
        // An expired lease cannot be uploaded into: the row goes back to exported with Round + 1,
        // so the next reservation uses a new round-based key instead of the expired one.
        if (state.ReservationExpiresAtUtc is { } expired && _clock() >= expired)
        {
            state = state with { Stage = "exported", Round = state.Round + 1, ArtifactId = null,
                ReservationExpiresAtUtc = null, UploadStarted = false };
            await SaveAsync(db, state).ConfigureAwait(false);
            return (null, state);
        }
        // UploadStarted means an earlier run may have sent bytes, so the server is asked for the
        // artifact's state instead of uploading again blindly.
        if (state.UploadStarted)
        {
            var status = await _transport.GetArtifactAsync(state.ArtifactId!.Value, token, ct).ConfigureAwait(false);
            if (!status.Success)
                return (await HandleTransportFailureAsync(db, state, status, "artifact_status").ConfigureAwait(false), null);
            switch (status.DataString("state"))
            {
                case "READY":
                    // A prior worker crashed between declaring READY and saving the state.
                    state = state with { Stage = "uploaded", Failures = 0, NextAttemptAtUtc = null, Diagnostic = null };
                    await SaveAsync(db, state).ConfigureAwait(false);
                    return (null, state);
                case "RESERVED":
                    // The server never received a complete body; the flag is cleared and saved,
                    // and execution falls through to a fresh upload below.
                    state = state with { UploadStarted = false };
                    await SaveAsync(db, state).ConfigureAwait(false);
                    break;
                case "UPLOADING" or "STAGED" or "VALIDATING":
                    // Another sender is concurrently validating the same idempotent artifact/body.
                    return (await WaitForValidationAsync(db, state, "artifact_still_validating").ConfigureAwait(false), null);
                default:
                    // Any other server state parks the row with the lower-cased state name; a
                    // missing state gives "artifact_unknown".
                    return (await QuarantineAsync(db, state, $"artifact_{(status.DataString("state") ?? "unknown").ToLowerInvariant()}").ConfigureAwait(false), null);
            }
        }
        // Only the length is compared with ExportSizeBytes here; a missing or resized file
        // quarantines the row instead of uploading bytes that no longer match the reservation.
        if (!File.Exists(state.ExportPath) || new FileInfo(state.ExportPath!).Length != state.ExportSizeBytes)
            return (await QuarantineAsync(db, state, "export_file_changed").ConfigureAwait(false), null);
        // The flag is saved before the request, so a crash during the upload leads the next run
        // into the status check above.
        state = state with { UploadStarted = true };
        await SaveAsync(db, state).ConfigureAwait(false);
        // The transport gets a factory rather than an open stream, so it decides when to open the
        // export file.
        var upload = await _transport.UploadAsync(
            state.ArtifactId!.Value,
            () => new FileStream(state.ExportPath!, FileMode.Open, FileAccess.Read, FileShare.Read,
                64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous),
            state.ExportSizeBytes!.Value, token, ct).ConfigureAwait(false);
        if (upload.Success && upload.DataString("state") == "READY")
        {
            state = state with { Stage = "uploaded", Failures = 0, NextAttemptAtUtc = null, Diagnostic = null };
            await SaveAsync(db, state).ConfigureAwait(false);
            return (null, state);
        }
        // 409 is a state conflict on the server and is retried with backoff; 422 means the bytes
        // failed validation, which a retry of the same file cannot fix, so the row is quarantined.
        if (upload.Status == 409)
            return (await DeferAsync(db, state, upload.Code ?? "artifact_state_conflict").ConfigureAwait(false), null);
        if (upload.Status == 422)
            return (await QuarantineAsync(db, state, $"artifact_validation_failed:{upload.Code ?? "unknown"}").ConfigureAwait(false), null);
        return (await HandleTransportFailureAsync(db, state, upload, "upload").ConfigureAwait(false), null);
    }

    /// <summary>
    /// Builds the final submission body, registers it and applies the server's decision. Only a
    /// final decision moves the row to done and completes the outbox operation; every other path
    /// leaves the operation pending for a later run.
    /// </summary>
    private async Task<ChallengeTransferStep> RegisterAsync(
        SqliteConnection db,
        LocalActionOutbox.PendingOperation operation,
        ChallengeTransferState state,
        CompetitiveLapFileRecord file,
        SubmissionPayload identity,
        CompetitiveAttemptRecord attempt,
        Guid? setupArtifactId,
        string token,
        CancellationToken ct)
    {
        // The draft is the "body" object of the evidence. Its clientSubmissionId must equal the
        // payload's in "D" format, otherwise the evidence and the outbox payload describe
        // different submissions.
        var draft = ParseDraft(file.EvidenceJson);
        if (draft is null) return await QuarantineAsync(db, state, "submission_draft_invalid").ConfigureAwait(false);
        if (draft["clientSubmissionId"]?.GetValue<string>() != identity.ClientSubmissionId.ToString("D"))
            return await QuarantineAsync(db, state, "submission_identity_mismatch").ConfigureAwait(false);

        string body;
        // Completes the draft with the lap artifact id, export digest and optional setup artifact
        // id. An InvalidOperationException from Complete is treated as a setup mismatch and
        // quarantines the row.
        try { body = CompetitiveSubmissionBody.Complete(draft, state.ArtifactId!.Value, state.ExportDigest!, setupArtifactId).ToJsonString(); }
        catch (InvalidOperationException) { return await QuarantineAsync(db, state, "submission_setup_mismatch").ConfigureAwait(false); }

        var response = await _transport.RegisterSubmissionAsync(identity.AttemptId, body, token, ct).ConfigureAwait(false);
        // Rejection and pending codes come from the response data; a missing or non-array property
        // gives an empty list rather than an error.
        var codes = StringList(response.Data, "rejectionCodes");
        var pending = StringList(response.Data, "pendingCodes");
        var decision = SubmissionOutcomeClassifier.Classify(new ServerSubmissionResponse(
            response.Status, response.Code, response.DataString("state"), codes, pending));
        // These readiness reasons mean the server is still processing uploaded bytes, so they use
        // the five-second validation wait and do not add to the failure count.
        if (response.Success && decision.Disposition == SubmissionDisposition.RetrySame
            && decision.Reason is "artifact_not_ready" or "setup_artifact_not_ready" or "bytes_received_time_missing" or "setup_bytes_received_time_missing"
                or "setup_history_metadata_missing")
            return await WaitForValidationAsync(db, state, decision.Reason).ConfigureAwait(false);
        // Other retryable dispositions back off through DeferAsync and raise Failures.
        if (decision.Disposition is SubmissionDisposition.RecoverByIdentity or SubmissionDisposition.RetrySame)
            return await DeferAsync(db, state, decision.Reason).ConfigureAwait(false);
        // The row keeps its stage and gets a diagnostic and a backoff deadline, the same
        // arithmetic as DeferAsync, but returns Diagnostic so it does not spend batch budget.
        // "unauthenticated" returns Halt instead, ending the run.
        if (decision.Disposition == SubmissionDisposition.KeepPendingDiagnostic)
        {
            await SaveAsync(db, state with
            {
                Diagnostic = decision.Reason,
                NextAttemptAtUtc = _clock() + SubmissionOutcomeClassifier.Backoff(state.Failures + 1),
                Failures = state.Failures + 1
            }).ConfigureAwait(false);
            return decision.Reason == "unauthenticated" ? ChallengeTransferStep.Halt : ChallengeTransferStep.Diagnostic;
        }

        // A missing or unparsable submissionId gives null rather than failing the decision.
        Guid? submissionId = Guid.TryParse(response.DataString("submissionId"), out var id) ? id : null;
        var candidates = await _store.ListCompetitiveCandidatesAsync(identity.AttemptId).ConfigureAwait(false);
        // Single requires exactly one candidate for this segment and lap; zero or several matches
        // throw InvalidOperationException.
        var candidate = candidates.Single(item => item.SegmentId == identity.SegmentId && item.LapId == identity.LapId);
        var outcome = await CompetitiveCandidateBook.ApplyDecisionAsync(
            _store, candidate, decision, codes, submissionId, _clock()).ConfigureAwait(false);
        // When the decision moves past this candidate, the next one for the attempt is queued in
        // the same database before this operation is completed.
        if (outcome.NextCandidateRequired)
            await CompetitiveSubmissionQueue.EnqueueNextAsync(_store, db, _coordinator, identity.AttemptId, _clock()).ConfigureAwait(false);
        // The row is saved as done before the outbox operation is completed, so a crash between
        // the two leaves a done row and a pending operation, and the replay of that operation is
        // what the existing comment covers.
        await SaveAsync(db, state with { Stage = "done", Failures = 0, NextAttemptAtUtc = null,
            Diagnostic = decision.Reason }).ConfigureAwait(false);
        // A network/outbox completion failure leaves only an idempotent replay; recompletion is benign.
        await LocalActionOutbox.CompleteOperationAsync(db, operation).ConfigureAwait(false);
        return ChallengeTransferStep.Completed;
    }

    /// <summary>
    /// Maps a failed transport response to an outcome for the lap row. 401 halts; 400 or 404
    /// quarantine except during an artifact status query; everything else is deferred. Example: a
    /// 503 with no code in phase "upload" defers with "upload_503".
    /// </summary>
    private async Task<ChallengeTransferStep> HandleTransportFailureAsync(
        SqliteConnection db, ChallengeTransferState state, ApiEnvelope response, string phase)
    {
        // 401 means the session is no longer valid: keep all rows and halt the run.
        if (response.Status == 401)
        {
            await SaveAsync(db, state with { Diagnostic = "unauthenticated" }).ConfigureAwait(false);
            return ChallengeTransferStep.Halt;
        }
        // For "artifact_status" a 400 or 404 is deferred rather than quarantined; that only checks
        // the server state of a possibly started upload and does not reject the artifact itself.
        if (response.Status is 400 or 404 && phase != "artifact_status")
            return await QuarantineAsync(db, state, $"{phase}_rejected:{response.Code ?? response.Status.ToString()}").ConfigureAwait(false);
        return await DeferAsync(db, state, $"{phase}_{response.Code ?? response.Status.ToString()}").ConfigureAwait(false);
    }

    /// <summary>
    /// Adds one failure and sets NextAttemptAtUtc from the classifier's backoff for the new count.
    /// Example: a row at Failures 2 is saved with Failures 3 and a deadline of now plus Backoff(3).
    /// </summary>
    private async Task<ChallengeTransferStep> DeferAsync(SqliteConnection db, ChallengeTransferState state, string diagnostic)
    {
        var failures = state.Failures + 1;
        await SaveAsync(db, state with
        {
            Failures = failures,
            NextAttemptAtUtc = _clock() + SubmissionOutcomeClassifier.Backoff(failures),
            Diagnostic = diagnostic
        }).ConfigureAwait(false);
        return ChallengeTransferStep.Deferred;
    }

    /// <summary>
    /// Sets the stage to quarantined and records why; Failures and NextAttemptAtUtc are left as
    /// they were.
    /// </summary>
    private async Task<ChallengeTransferStep> QuarantineAsync(
        SqliteConnection db, ChallengeTransferState state, string diagnostic)
    {
        await SaveAsync(db, state with { Stage = "quarantined", Diagnostic = diagnostic }).ConfigureAwait(false);
        return ChallengeTransferStep.Diagnostic;
    }

    /// <summary>
    /// Sets a fixed five-second deadline for states where the server is still working on bytes it
    /// already has.
    /// </summary>
    private async Task<ChallengeTransferStep> WaitForValidationAsync(
        SqliteConnection db, ChallengeTransferState state, string diagnostic)
    {
        await SaveAsync(db, state with
        {
            // Validation is a replay wait, never a failure streak.
            Failures = 0,
            NextAttemptAtUtc = _clock() + TimeSpan.FromSeconds(5),
            Diagnostic = diagnostic
        }).ConfigureAwait(false);
        return ChallengeTransferStep.Deferred;
    }

    /// <summary>
    /// Builds a round-numbered key; for round 2 the result has the form "lap-" + 32 hex digits +
    /// "-r2".
    /// </summary>
    private static string ReserveKey(Guid operationId, int round) => $"lap-{operationId:N}-r{round}";

    /// <summary>
    /// Initial state for an operation: stage "new", round 0, no export or artifact, upload not
    /// started, zero failures.
    /// </summary>
    private static ChallengeTransferState Fresh(Guid operationId, Guid attemptId, Guid lapId) =>
        new(operationId, attemptId, lapId, "new", 0, null, null, null, null, null, false, 0, null, null);

    /// <summary>
    /// Reads a string array property from optional response data. Null data, a non-object, a
    /// missing property or a non-array all give an empty list, and non-string items are skipped:
    /// ["a", 1, "b"] gives ["a", "b"].
    /// </summary>
    private static IReadOnlyList<string> StringList(JsonElement? data, string name)
    {
        if (data is not { } element || element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var values) || values.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return values.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!)
            .ToArray();
    }

    /// <summary>
    /// Returns the deserialized "exportAudit" section of the evidence JSON, or null when it is
    /// absent or the JSON is malformed.
    /// </summary>
    private static CompetitiveExportContext? ParseContext(string evidenceJson)
    {
        try
        {
            using var json = JsonDocument.Parse(evidenceJson);
            return json.RootElement.TryGetProperty("exportAudit", out var context)
                ? JsonSerializer.Deserialize<CompetitiveExportContext>(context)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the "body" object of the evidence JSON; a body that is not a JSON object, or
    /// malformed JSON, gives null.
    /// </summary>
    private static JsonObject? ParseDraft(string evidenceJson)
    {
        try { return JsonNode.Parse(evidenceJson)?["body"] as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns the session token and its subject only when the token file can be read and the JWT
    /// subject equals the configured account; an IOException, a missing token or another account
    /// gives null.
    /// </summary>
    private async Task<(string Token, Guid AccountId)?> ReadSessionAsync(CancellationToken cancellationToken)
    {
        string? token;
        try { token = await SessionTokenStore.TryReadAsync(_options.SessionPath, cancellationToken).ConfigureAwait(false); }
        catch (IOException) { return null; }
        if (token is null) return null;
        return ArtifactTransferService.TryReadJwtSubject(token, out var subject) && subject == _options.AccountId
            ? (token, subject) : null;
    }

    /// <summary>
    /// Turns a stored row back into state, parsing the text GUIDs and the round-trip timestamps
    /// written by SaveAsync and mapping the 0/1 UploadStarted column to a bool.
    /// </summary>
    private async Task<ChallengeTransferState?> LoadStateAsync(SqliteConnection db, Guid operationId)
    {
        var row = await db.QueryFirstOrDefaultAsync<StateRow>(
            "SELECT * FROM ChallengeLapTransfers WHERE OperationId=@OperationId;",
            new { OperationId = operationId.ToString("D") }).ConfigureAwait(false);
        return row is null ? null : new ChallengeTransferState(
            Guid.Parse(row.OperationId), Guid.Parse(row.AttemptId), Guid.Parse(row.LapId), row.Stage, row.Round,
            row.ExportPath, row.ExportSizeBytes, row.ExportDigest,
            row.ArtifactId is null ? null : Guid.Parse(row.ArtifactId),
            row.ReservationExpiresAtUtc is null ? null : DateTimeOffset.Parse(row.ReservationExpiresAtUtc),
            row.UploadStarted != 0, row.Failures,
            row.NextAttemptAtUtc is null ? null : DateTimeOffset.Parse(row.NextAttemptAtUtc),
            row.Diagnostic);
    }

    /// <summary>
    /// The outbox payload identifying one lap submission; ExportAsync, RegisterAsync and
    /// EnsureSetupUploadedAsync take their ids and lap time from it.
    /// </summary>
    private sealed record SubmissionPayload(
        Guid AttemptId, Guid SegmentId, Guid LapId, Guid ClientSubmissionId,
        long ParticipantGeneration, long CaptureSequence, int LapTimeMs,
        string PayloadDigest, string FileDigest, string RelativePath)
    {
        /// <summary>
        /// Parses a payload only when its schema field matches exactly. participantGeneration and
        /// captureSequence are read as strings and parsed to long, while lapTimeMs must be a JSON
        /// number; missing properties, wrong JSON kinds and bad formats all give null.
        /// </summary>
        public static SubmissionPayload? TryParse(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                string Text(string name) => root.GetProperty(name).GetString()!;
                if (Text("schema") != "seldevel-challenge-lap-submission-v1") return null;
                return new SubmissionPayload(
                    Guid.Parse(Text("attemptId")), Guid.Parse(Text("segmentId")), Guid.Parse(Text("lapId")),
                    Guid.Parse(Text("clientSubmissionId")), long.Parse(Text("participantGeneration")),
                    long.Parse(Text("captureSequence")), root.GetProperty("lapTimeMs").GetInt32(),
                    Text("payloadDigestSha256"), Text("fileDigestSha256"), Text("relativePath"));
            }
            catch (Exception exception) when (
                exception is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Dapper target for ChallengeLapTransfers, matched by column name; ids and timestamps stay as
    /// text and UploadStarted as an integer until LoadStateAsync converts them.
    /// </summary>
    private sealed class StateRow
    {
        public string OperationId { get; set; } = "";
        public string AttemptId { get; set; } = "";
        public string LapId { get; set; } = "";
        public string Stage { get; set; } = "";
        public int Round { get; set; }
        public string? ExportPath { get; set; }
        public long? ExportSizeBytes { get; set; }
        public string? ExportDigest { get; set; }
        public string? ArtifactId { get; set; }
        public string? ReservationExpiresAtUtc { get; set; }
        public int UploadStarted { get; set; }
        public int Failures { get; set; }
        public string? NextAttemptAtUtc { get; set; }
        public string? Diagnostic { get; set; }
    }

    /// <summary>
    /// Launcher given to the coordinator: TryStart always returns false, so the coordinator built
    /// in the constructor never gets a successful start from it.
    /// </summary>
    private sealed class AlreadyRunningLauncher : ITransferHelperLauncher
    {
        public bool TryStart() => false;
    }

    // Exports, reserves and uploads the public setup copy that the lap submission cites.
    private async Task<(ChallengeTransferStep? Step, Guid? SetupArtifactId)> EnsureSetupUploadedAsync(
        SqliteConnection db, ChallengeTransferState lap, CompetitiveLapFileRecord file,
        SubmissionPayload identity, string token, CancellationToken ct)
    {
        // The setup table is created here, on the only path that uses it.
        await db.ExecuteAsync(SetupStateSchema).ConfigureAwait(false);
        // The embedded copy and the digest named in the draft must agree: both absent means no
        // setup, both present means equal digests; a malformed copy or a mismatch quarantines the
        // lap row.
        var copy = ParseSetupCopy(file.EvidenceJson, out var malformed);
        var expected = ParseDraft(file.EvidenceJson)?["setupArtifactDigestSha256"]?.GetValue<string>();
        // A public setup always needs its durable copy, and a descriptor needs its exact public bytes.
        if (malformed || (copy is null) != (expected is null) || (copy is not null && copy.Sha256 != expected))
            return (await QuarantineAsync(db, lap, "setup_copy_inconsistent").ConfigureAwait(false), null);
        // No setup copy means the lap cites no setup, so (null, null) lets registration go ahead
        // without one.
        if (copy is null) return (null, null);
        var setupState = await LoadSetupAsync(db, lap.OperationId).ConfigureAwait(false);
        var state = setupState ?? new SetupState("new", 0, null, null, null, false);

        // Each case saves the setup row and loops, so one call can go from new to uploaded; it
        // leaves the loop only by returning an id at uploaded or an outcome for the lap row.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            switch (state.Stage)
            {
                case "new":
                    var path = Path.Combine(_exportDirectory, identity.LapId.ToString("N") + ".mpwsetup");
                    if (File.Exists(path))
                    {
                        // An existing setup file is accepted only if its length and SHA-256 equal
                        // the embedded copy.
                        if (!FileMatches(path, copy!))
                            return (await QuarantineAsync(db, lap, "setup_export_file_changed").ConfigureAwait(false), null);
                    }
                    else
                    {
                        // Writing to a .tmp file and then moving it means a crash during the write
                        // leaves only the .tmp file, never a partial file under the final name.
                        var temporary = path + ".tmp";
                        await File.WriteAllBytesAsync(temporary, copy!.Bytes, ct).ConfigureAwait(false);
                        File.Move(temporary, path, overwrite: true);
                    }
                    state = state with { Stage = "exported", Path = path };
                    await SaveSetupAsync(db, lap.OperationId, state).ConfigureAwait(false);
                    break;
                case "exported":
                    // Deterministic per round; a new round follows an expired prior lease.
                    var reserve = await _transport.ReserveAsync(
                        $"setup-{lap.OperationId:N}-r{state.Round}", copy!.Bytes.Length, copy.Sha256, token, ct,
                        "mpw-setup-v1").ConfigureAwait(false);
                    // A success response without a parsable artifactId or expiry is handled like a
                    // transport failure; with a 2xx status that defers the lap row with a
                    // "setup_reserve_" diagnostic.
                    if (!reserve.Success || !Guid.TryParse(reserve.DataString("artifactId"), out var artifactId)
                        || !DateTimeOffset.TryParse(reserve.DataString("expiresAtUtc"), out var expires))
                        return (await HandleTransportFailureAsync(db, lap, reserve, "setup_reserve").ConfigureAwait(false), null);
                    state = state with { Stage = "reserved", ArtifactId = artifactId, ReservationExpiresAtUtc = expires, UploadStarted = false };
                    await SaveSetupAsync(db, lap.OperationId, state).ConfigureAwait(false);
                    break;
                case "reserved":
                    // As for the lap upload, an expired lease sends the row back to exported with
                    // the next round, so the following pass reserves under a new key.
                    if (state.ReservationExpiresAtUtc is { } expired && _clock() >= expired)
                    {
                        state = state with { Stage = "exported", Round = state.Round + 1, ArtifactId = null,
                            ReservationExpiresAtUtc = null, UploadStarted = false };
                        await SaveSetupAsync(db, lap.OperationId, state).ConfigureAwait(false);
                        break;
                    }
                    if (state.UploadStarted)
                    {
                        var status = await _transport.GetArtifactAsync(state.ArtifactId!.Value, token, ct).ConfigureAwait(false);
                        if (!status.Success)
                            return (await HandleTransportFailureAsync(db, lap, status, "artifact_status").ConfigureAwait(false), null);
                        switch (status.DataString("state"))
                        {
                            case "READY":
                                state = state with { Stage = "uploaded" };
                                await SaveSetupAsync(db, lap.OperationId, state).ConfigureAwait(false);
                                // continue restarts the loop, and the next pass returns the
                                // artifact id from the uploaded case.
                                continue;
                            case "RESERVED":
                                state = state with { UploadStarted = false };
                                await SaveSetupAsync(db, lap.OperationId, state).ConfigureAwait(false);
                                // This break leaves only the inner switch; execution goes on to
                                // the file check and a fresh upload below.
                                break;
                            case "UPLOADING" or "STAGED" or "VALIDATING":
                                return (await WaitForValidationAsync(db, lap, "setup_artifact_still_validating").ConfigureAwait(false), null);
                            default:
                                return (await QuarantineAsync(db, lap, $"setup_artifact_{(status.DataString("state") ?? "unknown").ToLowerInvariant()}").ConfigureAwait(false), null);
                        }
                    }
                    // Unlike the lap upload, which compares length only, the setup file is hashed
                    // again before every upload attempt.
                    if (!File.Exists(state.Path) || !FileMatches(state.Path!, copy!))
                        return (await QuarantineAsync(db, lap, "setup_export_file_changed").ConfigureAwait(false), null);
                    // Saved before the request so a crash mid-upload leads to the status check on
                    // the next call.
                    state = state with { UploadStarted = true };
                    await SaveSetupAsync(db, lap.OperationId, state).ConfigureAwait(false);
                    var upload = await _transport.UploadAsync(
                        state.ArtifactId!.Value,
                        () => new FileStream(state.Path!, FileMode.Open, FileAccess.Read, FileShare.Read,
                            64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous),
                        copy!.Bytes.Length, token, ct).ConfigureAwait(false);
                    if (upload.Success && upload.DataString("state") == "READY")
                    {
                        state = state with { Stage = "uploaded" };
                        await SaveSetupAsync(db, lap.OperationId, state).ConfigureAwait(false);
                        // Leaves the switch; the next loop pass hits the uploaded case and returns
                        // the artifact id.
                        break;
                    }
                    if (upload.Status == 409)
                        return (await DeferAsync(db, lap, upload.Code ?? "setup_artifact_state_conflict").ConfigureAwait(false), null);
                    if (upload.Status == 422)
                        return (await QuarantineAsync(db, lap, $"setup_artifact_validation_failed:{upload.Code ?? "unknown"}").ConfigureAwait(false), null);
                    return (await HandleTransportFailureAsync(db, lap, upload, "setup_upload").ConfigureAwait(false), null);
                case "uploaded":
                    return (null, state.ArtifactId);
                // A stage outside the known four stops with Diagnostic and writes nothing.
                default:
                    return (ChallengeTransferStep.Diagnostic, null);
            }
        }
    }

    /// <summary>
    /// Compares the file length first, then the lower-case hex SHA-256 of its contents, with the
    /// copy. An IOException while reading counts as a mismatch.
    /// </summary>
    private static bool FileMatches(string path, DurableSetupCopy copy)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Length != copy.Bytes.Length) return false;
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() == copy.Sha256;
        }
        catch (IOException) { return false; }
    }

    // The durable public setup copy embedded in the lap evidence.
    private static DurableSetupCopy? ParseSetupCopy(string evidenceJson, out bool malformed)
    {
        malformed = false;
        try
        {
            var node = JsonNode.Parse(evidenceJson)?["setupArtifactContent"];
            if (node is null) return null;
            var sha = node["sha256"]!.GetValue<string>();
            var base64 = node["bytesBase64"]!.GetValue<string>();
            var bytes = Convert.FromBase64String(base64);
            if (bytes.Length == 0 || bytes.Length > 1_048_576 || node["byteLength"]!.GetValue<int>() != bytes.Length
                || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != sha)
            { malformed = true; return null; }
            return new DurableSetupCopy(sha, bytes);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or NullReferenceException)
        { malformed = true; return null; }
    }

    /// <summary>
    /// Returns the saved setup state for the operation, or null before the first save, which the
    /// caller treats as a new state at round 0.
    /// </summary>
    private async Task<SetupState?> LoadSetupAsync(SqliteConnection db, Guid operationId)
    {
        var row = await db.QueryFirstOrDefaultAsync<SetupRow>(
            "SELECT * FROM ChallengeSetupTransfers WHERE OperationId=@Id;", new { Id = operationId.ToString("D") }).ConfigureAwait(false);
        return row is null ? null : new SetupState(row.Stage, row.Round, row.ExportPath,
            row.ArtifactId is null ? null : Guid.Parse(row.ArtifactId),
            row.ReservationExpiresAtUtc is null ? null : DateTimeOffset.Parse(row.ReservationExpiresAtUtc),
            row.UploadStarted != 0);
    }

    /// <summary>
    /// Upserts the setup row. It throws unless the connection reports synchronous=FULL (2), since
    /// each saved stage is relied on as a checkpoint after a crash.
    /// </summary>
    private async Task SaveSetupAsync(SqliteConnection db, Guid operationId, SetupState state)
    {
        if (await db.ExecuteScalarAsync<long>("PRAGMA synchronous;").ConfigureAwait(false) != 2)
            throw new InvalidOperationException("The transfer state writer requires SQLite synchronous=FULL.");
        await db.ExecuteAsync(
            """
            INSERT INTO ChallengeSetupTransfers(OperationId,Stage,Round,ExportPath,ArtifactId,ReservationExpiresAtUtc,UploadStarted,UpdatedAtUtc)
            VALUES(@OperationId,@Stage,@Round,@Path,@ArtifactId,@Expires,@UploadStarted,@Now)
            ON CONFLICT(OperationId) DO UPDATE SET Stage=excluded.Stage,Round=excluded.Round,ExportPath=excluded.ExportPath,ArtifactId=excluded.ArtifactId,
              ReservationExpiresAtUtc=excluded.ReservationExpiresAtUtc,UploadStarted=excluded.UploadStarted,UpdatedAtUtc=excluded.UpdatedAtUtc;
            """, new
        {
            OperationId = operationId.ToString("D"), state.Stage, state.Round, state.Path,
            ArtifactId = state.ArtifactId?.ToString("D"), Expires = state.ReservationExpiresAtUtc?.ToUniversalTime().ToString("O"),
            UploadStarted = state.UploadStarted ? 1 : 0, Now = _clock().ToUniversalTime().ToString("O")
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// In-memory setup state; Path is stored in the ExportPath column.
    /// </summary>
    private sealed record SetupState(
        string Stage, int Round, string? Path, Guid? ArtifactId, DateTimeOffset? ReservationExpiresAtUtc, bool UploadStarted);

    /// <summary>
    /// Lower-case hex SHA-256 and the decoded bytes of the embedded setup copy; ParseSetupCopy
    /// checks them against each other.
    /// </summary>
    private sealed record DurableSetupCopy(string Sha256, byte[] Bytes);
    /// <summary>
    /// Dapper target for ChallengeSetupTransfers rows, mapped by column name.
    /// </summary>
    private sealed class SetupRow
    {
        public string OperationId { get; set; } = "";
        public string Stage { get; set; } = "";
        public int Round { get; set; }
        public string? ExportPath { get; set; }
        public string? ArtifactId { get; set; }
        public string? ReservationExpiresAtUtc { get; set; }
        public int UploadStarted { get; set; }
    }

    private async Task SaveAsync(SqliteConnection db, ChallengeTransferState state)
    {
        if (await db.ExecuteScalarAsync<long>("PRAGMA synchronous;").ConfigureAwait(false) != 2)
            throw new InvalidOperationException("The transfer state writer requires SQLite synchronous=FULL.");
        const string SaveSql = """
            INSERT INTO ChallengeLapTransfers(OperationId,AttemptId,LapId,Stage,Round,ExportPath,ExportSizeBytes,ExportDigest,ArtifactId,ReservationExpiresAtUtc,
              UploadStarted,Failures,NextAttemptAtUtc,Diagnostic,UpdatedAtUtc)
            VALUES(@OperationId,@AttemptId,@LapId,@Stage,@Round,@ExportPath,@ExportSizeBytes,@ExportDigest,@ArtifactId,@ReservationExpiresAtUtc,
              @UploadStarted,@Failures,@NextAttemptAtUtc,@Diagnostic,@UpdatedAtUtc)
            ON CONFLICT(OperationId) DO UPDATE SET Stage=excluded.Stage,Round=excluded.Round,ExportPath=excluded.ExportPath,ExportSizeBytes=excluded.ExportSizeBytes,
              ExportDigest=excluded.ExportDigest,ArtifactId=excluded.ArtifactId,ReservationExpiresAtUtc=excluded.ReservationExpiresAtUtc,UploadStarted=excluded.UploadStarted,
              Failures=excluded.Failures,NextAttemptAtUtc=excluded.NextAttemptAtUtc,Diagnostic=excluded.Diagnostic,UpdatedAtUtc=excluded.UpdatedAtUtc;
            """;
        // GUIDs are written in "D" format and timestamps as UTC round-trip ("O") strings, which
        // are the forms LoadStateAsync parses back.
        var transferParameters = new
        {
            OperationId = state.OperationId.ToString("D"), AttemptId = state.AttemptId.ToString("D"),
            LapId = state.LapId.ToString("D"), state.Stage, state.Round, state.ExportPath, state.ExportSizeBytes, state.ExportDigest,
            ArtifactId = state.ArtifactId?.ToString("D"), ReservationExpiresAtUtc = state.ReservationExpiresAtUtc?.ToUniversalTime().ToString("O"),
            UploadStarted = state.UploadStarted ? 1 : 0, state.Failures,
            NextAttemptAtUtc = state.NextAttemptAtUtc?.ToUniversalTime().ToString("O"),
            state.Diagnostic, UpdatedAtUtc = _clock().ToUniversalTime().ToString("O")
        };
        await db.ExecuteAsync(SaveSql, transferParameters).ConfigureAwait(false);
    }
}
