/*
 * Persists lap telemetry under one root folder: frame data goes to Brotli-compressed Parquet files
 * below a laps directory, and a SQLite database named telemetry.db indexes sessions, laps, PISTA
 * checkpoints and the competition records. Session and lap calls run EnsureInitializedAsync, take
 * a lease from the Lifecycle store, write the Parquet file before the index row, and read back
 * through the index with a folder scan as the last resort. Competition calls first run
 * InitializeCompetitionJournalAsync and write through OpenDurableWriterAsync connections that
 * insist on synchronous=FULL. A competitive lap moves from a registered commit intent, through a
 * staged and verified file renamed into place, to a CompetitiveLapFiles row that candidates then
 * reference. Across calls the instance shares only its paths, the _initialized flag and the write
 * queue, and each operation opens its own SQLite connection.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Parquet;
using Parquet.Data;
using Parquet.Schema;
using Parquet.Serialization;
using System.Text.Json;
using System.Text;
using System.Security.Cryptography;
using SeldeVel.Shared.DTOs;
using System.Collections.Concurrent;
using SeldeVel.Shared.Telemetry.Analysis;
using SeldeVel.Shared.Utilities;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Every database operation opens and disposes its own SqliteConnection, so no transaction or
/// connection spans two public calls; any multi-step consistency has to be kept inside a single
/// method, as the insert-then-verify transactions below do.
/// </summary>
public sealed class LapTelemetryStore : ILapTelemetryStore
{
    /// <summary>
    /// Attempt state, candidate state and time anchors. Tick and QPC values are stored as decimal
    /// TEXT of 1 to 19 digits with no other characters, so they keep every digit instead of passing
    /// through a floating REAL. The table CHECKs back the C# rules: a terminated attempt needs a
    /// TerminalReason, and a rejected candidate needs a non-empty JSON array of codes.
    /// </summary>
    private const string CompetitionStateSchema = """
        CREATE TABLE IF NOT EXISTS CompetitiveAttempts (
            AttemptId TEXT PRIMARY KEY NOT NULL,
            ParticipantGeneration INTEGER NOT NULL CHECK(ParticipantGeneration >= 0),
            AccountId TEXT NOT NULL,
            ServiceOrigin TEXT NOT NULL,
            Phase TEXT NOT NULL CHECK(Phase IN ('active','closed','finished','terminated')),
            TerminalReason TEXT NULL,
            BestAdmittedLapTimeMs INTEGER NULL,
            BestAdmittedFinishTicks TEXT NULL,
            UpdatedAtUtc TEXT NOT NULL,
            CHECK(Phase <> 'terminated' OR TerminalReason IS NOT NULL)
        );
        CREATE TABLE IF NOT EXISTS CompetitiveCandidates (
            AttemptId TEXT NOT NULL,
            SegmentId TEXT NOT NULL,
            LapId TEXT NOT NULL,
            CaptureSequence INTEGER NOT NULL CHECK(CaptureSequence > 0),
            LapTimeMs INTEGER NOT NULL CHECK(LapTimeMs > 0),
            FinishTicks TEXT NOT NULL CHECK(length(FinishTicks) BETWEEN 1 AND 19 AND FinishTicks NOT GLOB '*[^0-9]*'),
            State TEXT NOT NULL CHECK(State IN ('durable','queued','rejected','admitted','not_improved')),
            RejectionCodesJson TEXT NOT NULL DEFAULT '[]' CHECK(json_valid(RejectionCodesJson)),
            SubmissionId TEXT NULL,
            UpdatedAtUtc TEXT NOT NULL,
            PRIMARY KEY(AttemptId,SegmentId,LapId),
            CHECK(State <> 'rejected' OR json_array_length(RejectionCodesJson) > 0)
        );
        CREATE INDEX IF NOT EXISTS IX_CompetitiveCandidates_Attempt ON CompetitiveCandidates(AttemptId,State);
        CREATE TABLE IF NOT EXISTS AttemptTimeAnchors (
            AnchorId TEXT PRIMARY KEY NOT NULL,
            AttemptId TEXT NOT NULL,
            AnchorRequestId TEXT NOT NULL,
            EpochId TEXT NOT NULL,
            Trigger TEXT NOT NULL,
            RequestQpc TEXT NOT NULL CHECK(length(RequestQpc) BETWEEN 1 AND 19 AND RequestQpc NOT GLOB '*[^0-9]*'),
            ResponseQpc TEXT NOT NULL CHECK(length(ResponseQpc) BETWEEN 1 AND 19 AND ResponseQpc NOT GLOB '*[^0-9]*'),
            QpcFrequency TEXT NOT NULL CHECK(length(QpcFrequency) BETWEEN 1 AND 19 AND QpcFrequency NOT GLOB '*[^0-9]*'),
            ServerReceivedUtcTicks TEXT NOT NULL CHECK(length(ServerReceivedUtcTicks) BETWEEN 1 AND 19 AND ServerReceivedUtcTicks NOT GLOB '*[^0-9]*'),
            ServerSentUtcTicks TEXT NOT NULL CHECK(length(ServerSentUtcTicks) BETWEEN 1 AND 19 AND ServerSentUtcTicks NOT GLOB '*[^0-9]*'),
            RecordedAtUtc TEXT NOT NULL,
            UNIQUE(AttemptId,AnchorRequestId)
        );
        CREATE INDEX IF NOT EXISTS IX_AttemptTimeAnchors_Attempt ON AttemptTimeAnchors(AttemptId,EpochId);
        """;
    /// <summary>
    /// The rejected-to-admitted path in SetCompetitiveCandidateStateAsync compares the whole
    /// RejectionCodesJson against a one-element array holding exactly this code, so a candidate
    /// rejected with this code plus any other code, or with a different code, cannot be reopened
    /// that way.
    /// </summary>
    public const string RevokedCandidateCode = "competition_revoked";

    /// <summary>
    /// Idempotent registration: the insert is ignored when the AttemptId exists, and the follow-up
    /// count then decides. A retry with the same generation, account and origin finds one matching
    /// row and commits; the same AttemptId with any other identity finds zero, throws, and the
    /// undisposed-but-uncommitted transaction rolls back. The stored phase is not compared, so
    /// re-registering an attempt that has since closed returns normally and leaves it closed.
    /// </summary>
    public async Task RegisterCompetitiveAttemptAsync(CompetitiveAttemptRecord attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        // An empty Guid, a negative generation, a blank origin or any phase other than "active" is
        // refused before the database is touched; the INSERT writes the literal 'active' anyway.
        if (attempt.AttemptId == Guid.Empty || attempt.AccountId == Guid.Empty || attempt.ParticipantGeneration < 0 ||
            string.IsNullOrWhiteSpace(attempt.ServiceOrigin) || attempt.Phase != "active")
            throw new ArgumentException("A new competitive attempt must be complete and active.", nameof(attempt));
        // Creates the journal and state tables if they are missing; every competitive method
        // starts with this call, so none depends on an earlier setup call having been made.
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await using var tx = connection.BeginTransaction();
        // Guids are written in the hyphenated "D" form and timestamps as UTC round-trip "O"
        // strings; every read and lookup in this class uses the same forms, so string equality in
        // SQL matches.
        await connection.ExecuteAsync("INSERT INTO CompetitiveAttempts(AttemptId,ParticipantGeneration,AccountId,ServiceOrigin,Phase,UpdatedAtUtc) VALUES(@AttemptId,@ParticipantGeneration,@AccountId,@ServiceOrigin,'active',@UpdatedAtUtc) ON CONFLICT(AttemptId) DO NOTHING;",
            new { AttemptId = attempt.AttemptId.ToString("D"), attempt.ParticipantGeneration, AccountId = attempt.AccountId.ToString("D"), attempt.ServiceOrigin, UpdatedAtUtc = attempt.UpdatedAtUtc.ToUniversalTime().ToString("O") }, tx).ConfigureAwait(false);
        // Counts the row with every identity column equal to the request; only exactly one means
        // this call and the stored attempt agree.
        if (await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM CompetitiveAttempts WHERE AttemptId=@AttemptId AND ParticipantGeneration=@ParticipantGeneration AND AccountId=@AccountId AND ServiceOrigin=@ServiceOrigin;",
            new { AttemptId = attempt.AttemptId.ToString("D"), attempt.ParticipantGeneration, AccountId = attempt.AccountId.ToString("D"), attempt.ServiceOrigin }, tx).ConfigureAwait(false) != 1)
            throw new InvalidOperationException("The competitive attempt identity conflicts with the stored one.");
        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Reads on a plain connection because no write happens here; returns null when no row exists
    /// and otherwise parses the stored text back into Guid and DateTimeOffset values.
    /// </summary>
    public async Task<CompetitiveAttemptRecord?> GetCompetitiveAttemptAsync(Guid attemptId)
    {
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        var row = await connection.QueryFirstOrDefaultAsync<AttemptRow>("SELECT * FROM CompetitiveAttempts WHERE AttemptId=@AttemptId;", new { AttemptId = attemptId.ToString("D") }).ConfigureAwait(false);
        return row is null ? null : new CompetitiveAttemptRecord(Guid.Parse(row.AttemptId), row.ParticipantGeneration, Guid.Parse(row.AccountId), row.ServiceOrigin, row.Phase, row.TerminalReason, row.BestAdmittedLapTimeMs, row.BestAdmittedFinishTicks, DateTimeOffset.Parse(row.UpdatedAtUtc));
    }

    /// <summary>
    /// Moves an attempt out of its current phase. Targets are closed, finished or terminated;
    /// "active" can never be re-entered. The WHERE clause skips rows already terminated and rows
    /// already in the target phase, so terminated is final and a repeated call returns false. Any
    /// non-terminated phase can reach any other target, for example finished to closed. Example:
    /// active to closed changes one row and returns true; a second closed call returns false;
    /// terminated to finished returns false.
    /// </summary>
    public async Task<bool> SetCompetitiveAttemptPhaseAsync(Guid attemptId, string phase, string? terminalReason, DateTimeOffset nowUtc)
    {
        if ((phase != "closed" && phase != "finished" && phase != "terminated") ||
            (phase == "terminated" && string.IsNullOrWhiteSpace(terminalReason)))
            throw new ArgumentException("A valid target phase (and a reason for termination) is required.", nameof(phase));
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        // The CASE writes the reason only for a termination; for closed or finished the existing
        // TerminalReason is kept.
        var changed = await connection.ExecuteAsync("UPDATE CompetitiveAttempts SET Phase=@Phase,TerminalReason=CASE WHEN @Phase='terminated' THEN @Reason ELSE TerminalReason END,UpdatedAtUtc=@Now WHERE AttemptId=@AttemptId AND Phase<>'terminated' AND Phase<>@Phase;",
            new { AttemptId = attemptId.ToString("D"), Phase = phase, Reason = terminalReason, Now = nowUtc.ToUniversalTime().ToString("O") }).ConfigureAwait(false);
        // False covers an unknown attempt as well as a refused transition; callers cannot tell
        // them apart from this result.
        return changed == 1;
    }

    /// <summary>
    /// Keeps the best admitted mark of an attempt. The first mark is written as is; later marks
    /// replace the stored pair only when SportTimeOrder.Compare puts the new (lap time, finish
    /// ticks) pair strictly before it, and an equal or later-ordered mark returns without writing.
    /// The attempt phase is not checked.
    /// </summary>
    public async Task RecordAdmittedMarkAsync(Guid attemptId, int lapTimeMs, string finishTicks)
    {
        // FinishTicks must pass CanonicalUtcTicks.IsCanonical and the lap time must be positive,
        // matching what the candidate table accepts.
        if (!SeldeVel.Shared.Challenges.CanonicalUtcTicks.IsCanonical(finishTicks) || lapTimeMs <= 0) throw new ArgumentException("A canonical mark is required.");
        // GetCompetitiveAttemptAsync also initializes the journal, which is why no separate
        // initialization appears before the writer is opened.
        var attempt = await GetCompetitiveAttemptAsync(attemptId).ConfigureAwait(false) ?? throw new InvalidOperationException("Unknown competitive attempt.");
        // Both stored fields must be present to compare; if either is null the new mark is written
        // unconditionally.
        if (attempt.BestAdmittedLapTimeMs is { } best && attempt.BestAdmittedFinishTicks is { } ticks &&
            SeldeVel.Shared.Challenges.SportTimeOrder.Compare(new(lapTimeMs, finishTicks), new(best, ticks)) >= 0) return;
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await connection.ExecuteAsync("UPDATE CompetitiveAttempts SET BestAdmittedLapTimeMs=@Time,BestAdmittedFinishTicks=@Ticks WHERE AttemptId=@AttemptId;",
            new { AttemptId = attemptId.ToString("D"), Time = lapTimeMs, Ticks = finishTicks }).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a candidate for an already committed competitive lap. The lap must exist in
    /// CompetitiveLapFiles, which only FinalizeCompetitiveCommitAsync fills, so a candidate can be
    /// registered only after its lap commit has finished. Like attempt registration it
    /// inserts-or-ignores and then verifies the stored identity, all in one transaction.
    /// </summary>
    public async Task RegisterCompetitiveCandidateAsync(CompetitiveCandidateRecord candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // A new candidate must have non-empty ids, positive sequence and lap time, canonical
        // finish ticks and the Durable state; later states are reached only through
        // SetCompetitiveCandidateStateAsync.
        if (candidate.AttemptId == Guid.Empty || candidate.SegmentId == Guid.Empty || candidate.LapId == Guid.Empty ||
            candidate.CaptureSequence <= 0 || candidate.LapTimeMs <= 0 || !SeldeVel.Shared.Challenges.CanonicalUtcTicks.IsCanonical(candidate.FinishTicks) ||
            candidate.State != CompetitiveCandidateState.Durable)
            throw new ArgumentException("A new candidate must be complete and in the durable state.", nameof(candidate));
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await using var tx = connection.BeginTransaction();
        // The three key columns in "D" form, reused for the lap-file lookup and spread into the
        // insert and verify parameters.
        var key = new
        {
            AttemptId = candidate.AttemptId.ToString("D"),
            SegmentId = candidate.SegmentId.ToString("D"),
            LapId = candidate.LapId.ToString("D")
        };
        // Exactly one committed lap row under the same attempt, segment and lap is required;
        // otherwise the transaction is abandoned and nothing is inserted.
        if (await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM CompetitiveLapFiles WHERE AttemptId=@AttemptId AND SegmentId=@SegmentId AND LapId=@LapId;", key, tx).ConfigureAwait(false) != 1)
            throw new InvalidOperationException("A candidate must refer to a durably committed lap.");
        // The state is written as the literal 'durable', and UpdatedAtUtc is not part of the later
        // identity check, so a retry with a newer timestamp keeps the original one.
        await connection.ExecuteAsync("INSERT INTO CompetitiveCandidates(AttemptId,SegmentId,LapId,CaptureSequence,LapTimeMs,FinishTicks,State,UpdatedAtUtc) VALUES(@AttemptId,@SegmentId,@LapId,@CaptureSequence,@LapTimeMs,@FinishTicks,'durable',@Now) ON CONFLICT(AttemptId,SegmentId,LapId) DO NOTHING;",
            new { key.AttemptId, key.SegmentId, key.LapId, candidate.CaptureSequence, candidate.LapTimeMs, candidate.FinishTicks, Now = candidate.UpdatedAtUtc.ToUniversalTime().ToString("O") }, tx).ConfigureAwait(false);
        // State is not compared, so a retry after the candidate has moved on to queued or admitted
        // still passes and does not reset it; a differing sequence, lap time or finish ticks for
        // the same key throws.
        if (await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM CompetitiveCandidates WHERE AttemptId=@AttemptId AND SegmentId=@SegmentId AND LapId=@LapId AND CaptureSequence=@CaptureSequence AND LapTimeMs=@LapTimeMs AND FinishTicks=@FinishTicks;",
            new { key.AttemptId, key.SegmentId, key.LapId, candidate.CaptureSequence, candidate.LapTimeMs, candidate.FinishTicks }, tx).ConfigureAwait(false) != 1)
            throw new InvalidOperationException("The candidate identity conflicts with the stored one.");
        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Candidate state machine, guarded in SQL so a call either moves exactly one row or changes
    /// nothing. Allowed moves: durable to queued; queued to rejected, admitted or not_improved;
    /// durable to not_improved; and rejected to admitted only when the codes are exactly the
    /// revocation code. Any accepted move replaces RejectionCodesJson with the given codes or an
    /// empty array, and keeps the old SubmissionId when null is passed.
    /// </summary>
    public async Task<bool> SetCompetitiveCandidateStateAsync(Guid attemptId, Guid segmentId, Guid lapId, CompetitiveCandidateState state,
        IReadOnlyList<string>? rejectionCodes, Guid? submissionId, DateTimeOffset nowUtc)
    {
        // Durable is only the entry state written by RegisterCompetitiveCandidateAsync.
        if (state == CompetitiveCandidateState.Durable) throw new ArgumentException("A candidate cannot return to the durable state.", nameof(state));
        // Mirrors the table CHECK that a rejected row holds a non-empty code array, so the failure
        // is an ArgumentException instead of a SQLite constraint error.
        if (state == CompetitiveCandidateState.Rejected && (rejectionCodes is null || rejectionCodes.Count == 0)) throw new ArgumentException("A rejection needs its codes.", nameof(rejectionCodes));
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        // ``durable|queued -> not_improved`` is operational (the local mark loses).
        // ``rejected -> admitted`` is reserved for administrative revocation: the guard is the
        // exact ``rejected`` code that only the revocation writes, not merely "the row is rejected".
        var from = state == CompetitiveCandidateState.Queued ? "durable" : "queued";
        // Example: a queued candidate set to Admitted with submission S matches State=@From and
        // gets SubmissionId S and codes "[]"; the same call on a durable candidate matches no
        // branch and returns false.
        var changed = await connection.ExecuteAsync("""
            UPDATE CompetitiveCandidates SET State=@State,RejectionCodesJson=@Codes,SubmissionId=COALESCE(@SubmissionId,SubmissionId),UpdatedAtUtc=@Now
            WHERE AttemptId=@AttemptId AND SegmentId=@SegmentId AND LapId=@LapId
              AND (State=@From OR (@State='not_improved' AND State='durable')
                   OR (@State='admitted' AND State='rejected' AND RejectionCodesJson=@RevokedCodes));
            """, new { AttemptId = attemptId.ToString("D"), SegmentId = segmentId.ToString("D"), LapId = lapId.ToString("D"), From = from, State = StateName(state),
                Codes = JsonSerializer.Serialize(rejectionCodes ?? []), SubmissionId = submissionId?.ToString("D"), Now = nowUtc.ToUniversalTime().ToString("O"),
                RevokedCodes = JsonSerializer.Serialize(new[] { RevokedCandidateCode }) }).ConfigureAwait(false);
        // True only when exactly one row moved; an unknown key or a refused transition both yield
        // false.
        return changed == 1;
    }

    /// <summary>
    /// Rejects every still-pending candidate of an attempt in one UPDATE, giving each the single
    /// supplied code, and returns how many rows changed. Example: candidates in durable, queued and
    /// admitted state yield 2. When the code is RevokedCandidateCode, those rows later qualify for
    /// the rejected-to-admitted move.
    /// </summary>
    public async Task<int> BlockPendingCompetitiveCandidatesAsync(Guid attemptId, string code, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("A reason code is required.", nameof(code));
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        return await connection.ExecuteAsync("""
            UPDATE CompetitiveCandidates SET State='rejected',RejectionCodesJson=@Codes,UpdatedAtUtc=@Now
            WHERE AttemptId=@AttemptId AND State IN ('durable','queued');
            """, new { AttemptId = attemptId.ToString("D"), Codes = JsonSerializer.Serialize(new[] { code }), Now = nowUtc.ToUniversalTime().ToString("O") }).ConfigureAwait(false);
    }

    /// <summary>
    /// Candidates come back in CaptureSequence order; a null deserialization of the codes becomes
    /// an empty array.
    /// </summary>
    public async Task<IReadOnlyList<CompetitiveCandidateRecord>> ListCompetitiveCandidatesAsync(Guid attemptId)
    {
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        var rows = await connection.QueryAsync<CandidateRow>("SELECT * FROM CompetitiveCandidates WHERE AttemptId=@AttemptId ORDER BY CaptureSequence;", new { AttemptId = attemptId.ToString("D") }).ConfigureAwait(false);
        return rows.Select(row => new CompetitiveCandidateRecord(Guid.Parse(row.AttemptId), Guid.Parse(row.SegmentId), Guid.Parse(row.LapId), row.CaptureSequence, row.LapTimeMs,
            row.FinishTicks, ParseState(row.State), JsonSerializer.Deserialize<string[]>(row.RejectionCodesJson) ?? [], row.SubmissionId is null ? null : Guid.Parse(row.SubmissionId), DateTimeOffset.Parse(row.UpdatedAtUtc))).ToList();
    }

    /// <summary>
    /// Committed lap files of one attempt in capture order, mapped through ToLapFile.
    /// </summary>
    public async Task<IReadOnlyList<CompetitiveLapFileRecord>> ListCompetitiveLapFilesAsync(Guid attemptId)
    {
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        var rows = await connection.QueryAsync<LapFileRow>("SELECT * FROM CompetitiveLapFiles WHERE AttemptId=@AttemptId ORDER BY CaptureSequence;", new { AttemptId = attemptId.ToString("D") }).ConfigureAwait(false);
        return rows.Select(ToLapFile).ToList();
    }

    /// <summary>
    /// Looks up one committed lap by its full key and returns null when it was never finalized.
    /// </summary>
    public async Task<CompetitiveLapFileRecord?> GetCompetitiveLapFileAsync(Guid attemptId, Guid segmentId, Guid lapId)
    {
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        var row = await connection.QueryFirstOrDefaultAsync<LapFileRow>("SELECT * FROM CompetitiveLapFiles WHERE AttemptId=@AttemptId AND SegmentId=@SegmentId AND LapId=@LapId;", new { AttemptId = attemptId.ToString("D"), SegmentId = segmentId.ToString("D"), LapId = lapId.ToString("D") }).ConfigureAwait(false);
        return row is null ? null : ToLapFile(row);
    }

    /// <summary>
    /// Reads a committed competitive lap only after three checks: the path must resolve inside the
    /// laps directory, the file must exist, and its whole-file SHA-256 must equal the digest
    /// recorded at finalization. The rows are then decoded and their number compared with the
    /// indexed frame count; any failure throws InvalidDataException instead of returning partial
    /// data.
    /// </summary>
    public async Task<IReadOnlyList<LapParquetRow>> ReadCommittedCompetitiveLapAsync(CompetitiveLapFileRecord file, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        var path = ResolveLapRelativePath(file.RelativePath);
        if (!File.Exists(path)) throw new InvalidDataException("The committed competitive lap file is missing.");
        // Hashing before decoding means a file whose bytes changed is rejected without being
        // parsed.
        if (await HashFileAsync(path, cancellationToken).ConfigureAwait(false) != file.FileDigestSha256) throw new InvalidDataException("The committed competitive lap file does not match its recorded digest.");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var rows = (await ParquetSerializer.DeserializeAsync<LapParquetRow>(stream, cancellationToken: cancellationToken).ConfigureAwait(false)).Data.ToList();
        if (rows.Count != file.FrameCount) throw new InvalidDataException("The committed competitive lap frame count changed.");
        return rows;
    }

    /// <summary>
    /// Enum-to-text mapping; the strings must stay identical to ParseState and to the State CHECK
    /// list in CompetitionStateSchema, or writes fail the constraint.
    /// </summary>
    private static string StateName(CompetitiveCandidateState state) => state switch
    {
        CompetitiveCandidateState.Durable => "durable",
        CompetitiveCandidateState.Queued => "queued",
        CompetitiveCandidateState.Rejected => "rejected",
        CompetitiveCandidateState.Admitted => "admitted",
        CompetitiveCandidateState.NotImproved => "not_improved",
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    /// <summary>
    /// Inverse of StateName; any stored text outside the five names throws InvalidDataException.
    /// </summary>
    private static CompetitiveCandidateState ParseState(string value) => value switch
    {
        "durable" => CompetitiveCandidateState.Durable,
        "queued" => CompetitiveCandidateState.Queued,
        "rejected" => CompetitiveCandidateState.Rejected,
        "admitted" => CompetitiveCandidateState.Admitted,
        "not_improved" => CompetitiveCandidateState.NotImproved,
        _ => throw new InvalidDataException("Unknown candidate state.")
    };

    /// <summary>
    /// Builds the public record from a row; the DigestSha256 column holds the whole-file hash and
    /// PayloadDigestSha256 the content digest, as FinalizeCompetitiveCommitAsync writes them.
    /// </summary>
    private static CompetitiveLapFileRecord ToLapFile(LapFileRow row) => new(Guid.Parse(row.AttemptId), Guid.Parse(row.SegmentId), Guid.Parse(row.LapId), row.ParticipantGeneration, row.CaptureSequence, row.LapNumber,
        row.FrameCount, row.ChannelMask, row.RelativePath, row.DigestSha256, row.PayloadDigestSha256, row.EvidenceJson, DateTimeOffset.Parse(row.CommittedAtUtc));

    /// <summary>
    /// Appends a time anchor. ON CONFLICT DO NOTHING without a target covers both the AnchorId key
    /// and the (AttemptId, AnchorRequestId) pair, so repeating either leaves the stored row as it
    /// is and returns normally. The QPC and tick strings are checked only by the table CHECKs,
    /// which raise a SqliteException for an empty, over-long or non-digit value.
    /// </summary>
    public async Task AppendAttemptTimeAnchorAsync(AttemptTimeAnchorRecord anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        if (anchor.AnchorId == Guid.Empty || anchor.AttemptId == Guid.Empty || anchor.AnchorRequestId == Guid.Empty ||
            string.IsNullOrWhiteSpace(anchor.EpochId) || string.IsNullOrWhiteSpace(anchor.Trigger))
            throw new ArgumentException("A complete time anchor is required.", nameof(anchor));
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await connection.ExecuteAsync("INSERT INTO AttemptTimeAnchors(AnchorId,AttemptId,AnchorRequestId,EpochId,Trigger,RequestQpc,ResponseQpc,QpcFrequency,ServerReceivedUtcTicks,ServerSentUtcTicks,RecordedAtUtc) VALUES(@AnchorId,@AttemptId,@AnchorRequestId,@EpochId,@Trigger,@RequestQpc,@ResponseQpc,@QpcFrequency,@ServerReceivedUtcTicks,@ServerSentUtcTicks,@RecordedAtUtc) ON CONFLICT DO NOTHING;",
            new { AnchorId = anchor.AnchorId.ToString("D"), AttemptId = anchor.AttemptId.ToString("D"), AnchorRequestId = anchor.AnchorRequestId.ToString("D"), anchor.EpochId, anchor.Trigger, anchor.RequestQpc, anchor.ResponseQpc, anchor.QpcFrequency, anchor.ServerReceivedUtcTicks, anchor.ServerSentUtcTicks, RecordedAtUtc = anchor.RecordedAtUtc.ToUniversalTime().ToString("O") }).ConfigureAwait(false);
    }

    /// <summary>
    /// Ordered by RecordedAtUtc text then AnchorId; the UTC "O" strings written by this class all
    /// have the same width and offset, so text order is time order.
    /// </summary>
    public async Task<IReadOnlyList<AttemptTimeAnchorRecord>> ListAttemptTimeAnchorsAsync(Guid attemptId)
    {
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        var rows = await connection.QueryAsync<AnchorRow>("SELECT * FROM AttemptTimeAnchors WHERE AttemptId=@AttemptId ORDER BY RecordedAtUtc,AnchorId;", new { AttemptId = attemptId.ToString("D") }).ConfigureAwait(false);
        return rows.Select(row => new AttemptTimeAnchorRecord(Guid.Parse(row.AnchorId), Guid.Parse(row.AttemptId), Guid.Parse(row.AnchorRequestId), row.EpochId, row.Trigger, row.RequestQpc, row.ResponseQpc, row.QpcFrequency, row.ServerReceivedUtcTicks, row.ServerSentUtcTicks, DateTimeOffset.Parse(row.RecordedAtUtc))).ToArray();
    }

    /// <summary>
    /// Lease provider built on the same root: session writes ask it for a producer lease and reads
    /// for a read lease, and a null lease turns the call into a no-op or an empty result.
    /// </summary>
    public SessionLifecycleStore Lifecycle { get; }
    /// <summary>
    /// Dapper target for SELECT * on CompetitiveAttempts; property names must match column names,
    /// and the text columns are parsed into Guid and DateTimeOffset by the callers.
    /// </summary>
    private sealed class AttemptRow
    {
        public string AttemptId { get; set; } = "";
        public long ParticipantGeneration { get; set; }
        public string AccountId { get; set; } = "";
        public string ServiceOrigin { get; set; } = "";
        public string Phase { get; set; } = "";
        public string? TerminalReason { get; set; }
        public int? BestAdmittedLapTimeMs { get; set; }
        public string? BestAdmittedFinishTicks { get; set; }
        public string UpdatedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// Dapper target for CompetitiveCandidates rows; RejectionCodesJson holds a JSON array that
    /// ListCompetitiveCandidatesAsync deserializes.
    /// </summary>
    private sealed class CandidateRow
    {
        public string AttemptId { get; set; } = "";
        public string SegmentId { get; set; } = "";
        public string LapId { get; set; } = "";
        public long CaptureSequence { get; set; }
        public int LapTimeMs { get; set; }
        public string FinishTicks { get; set; } = "";
        public string State { get; set; } = "";
        public string RejectionCodesJson { get; set; } = "[]";
        public string? SubmissionId { get; set; }
        public string UpdatedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// Dapper target for CompetitiveLapFiles; PayloadDigestSha256 can be the empty string on rows
    /// that received the column through the ALTER default in InitializeCompetitionJournalAsync.
    /// </summary>
    private sealed class LapFileRow
    {
        public string AttemptId { get; set; } = "";
        public string SegmentId { get; set; } = "";
        public string LapId { get; set; } = "";
        public long ParticipantGeneration { get; set; }
        public long CaptureSequence { get; set; }
        public int LapNumber { get; set; }
        public int FrameCount { get; set; }
        public long? ChannelMask { get; set; }
        public string RelativePath { get; set; } = "";
        public string DigestSha256 { get; set; } = "";
        public string PayloadDigestSha256 { get; set; } = "";
        public string EvidenceJson { get; set; } = "{}";
        public string CommittedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// Positional record: Dapper binds the SELECT * result to this constructor, so its parameters
    /// follow the AttemptTimeAnchors column names and order.
    /// </summary>
    private sealed record AnchorRow(string AnchorId, string AttemptId, string AnchorRequestId, string EpochId, string Trigger,
        string RequestQpc, string ResponseQpc, string QpcFrequency, string ServerReceivedUtcTicks, string ServerSentUtcTicks, string RecordedAtUtc);
    /// <summary>
    /// Root as a full path, the base for the laps directory, the database file and the lifecycle
    /// store.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Every relative lap path, session or competitive, is resolved against this directory.
    /// </summary>
    private readonly string _lapsDir;
    /// <summary>
    /// All connections, readers and durable writers alike, are opened from this one string.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Set at the end of EnsureInitializedAsync and never cleared; there is no lock, so concurrent
    /// first calls may each run the setup, whose statements are IF NOT EXISTS or ignore failures.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Tables of the competitive commit path: a hash-chained event journal with unique sequence and
    /// digest per attempt, lap commit intents that move from intent to durable with CommittedAtUtc
    /// set only when durable, and the committed lap index with one capture sequence per attempt.
    /// Digest columns accept only 64 lowercase hex characters, matching ValidDigest.
    /// </summary>
    private const string CompetitionJournalSchema = """
        CREATE TABLE IF NOT EXISTS AttemptJournalEvents (
            EventId TEXT PRIMARY KEY NOT NULL,
            AttemptId TEXT NOT NULL,
            ParticipantGeneration INTEGER NOT NULL CHECK(ParticipantGeneration >= 0),
            SegmentId TEXT NULL,
            LapId TEXT NULL,
            AgentEpochId TEXT NOT NULL,
            BootEpochEvidenceJson TEXT NOT NULL CHECK(json_valid(BootEpochEvidenceJson)),
            Sequence INTEGER NOT NULL CHECK(Sequence >= 0),
            EventType TEXT NOT NULL CHECK(EventType IN ('AUTHORIZED','LAUNCH_INTENT','PROCESS_BOUND','SEGMENT_OPEN','LAP_OPEN','LAP_CROSSING','GAP','SOURCE_EPOCH_CHANGED','SEGMENT_CLOSE','LAP_COMMIT_INTENT','LAP_DURABLE','COMPETITION_CLOSED','ATTEMPT_FINISHED','RECOVERY_OBSERVATION')),
            QpcTicks TEXT NOT NULL CHECK(length(QpcTicks) BETWEEN 1 AND 19 AND QpcTicks NOT GLOB '*[^0-9]*'),
            QpcFrequency TEXT NOT NULL CHECK(length(QpcFrequency) BETWEEN 1 AND 19 AND QpcFrequency NOT GLOB '*[^0-9]*'),
            WallClockUtcDiagnostic TEXT NOT NULL,
            AnchorIdsJson TEXT NOT NULL CHECK(json_valid(AnchorIdsJson)),
            PayloadDigest TEXT NOT NULL CHECK(length(PayloadDigest)=64 AND PayloadDigest NOT GLOB '*[^0-9a-f]*'),
            PreviousEventDigest TEXT NULL CHECK(PreviousEventDigest IS NULL OR (length(PreviousEventDigest)=64 AND PreviousEventDigest NOT GLOB '*[^0-9a-f]*')),
            EventDigest TEXT NOT NULL CHECK(length(EventDigest)=64 AND EventDigest NOT GLOB '*[^0-9a-f]*'),
            PayloadJson TEXT NOT NULL CHECK(json_valid(PayloadJson)),
            UNIQUE(AttemptId,Sequence),
            UNIQUE(AttemptId,EventDigest)
        );
        CREATE INDEX IF NOT EXISTS IX_AttemptJournalEvents_AttemptSequence ON AttemptJournalEvents(AttemptId,Sequence);
        CREATE TABLE IF NOT EXISTS LapCommitIntents (
            OperationId TEXT PRIMARY KEY NOT NULL,
            AttemptId TEXT NOT NULL,
            ParticipantGeneration INTEGER NOT NULL CHECK(ParticipantGeneration >= 0),
            SegmentId TEXT NOT NULL,
            LapId TEXT NOT NULL,
            TemporaryRelativePath TEXT NOT NULL,
            FinalRelativePath TEXT NOT NULL,
            DigestSha256 TEXT NOT NULL CHECK(length(DigestSha256)=64 AND DigestSha256 NOT GLOB '*[^0-9a-f]*'),
            State TEXT NOT NULL CHECK(State IN ('intent','durable')),
            CreatedAtUtc TEXT NOT NULL,
            CommittedAtUtc TEXT NULL,
            CaptureSequence INTEGER NOT NULL DEFAULT 0,
            LapNumber INTEGER NOT NULL DEFAULT 0,
            FrameCount INTEGER NOT NULL DEFAULT 0,
            ChannelMask INTEGER NULL,
            EvidenceJson TEXT NOT NULL DEFAULT '{}',
            FileDigestSha256 TEXT NULL,
            UNIQUE(AttemptId,SegmentId,LapId),
            CHECK((State='intent' AND CommittedAtUtc IS NULL) OR (State='durable' AND CommittedAtUtc IS NOT NULL))
        );
        CREATE INDEX IF NOT EXISTS IX_LapCommitIntents_AttemptState ON LapCommitIntents(AttemptId,State);
        CREATE TABLE IF NOT EXISTS CompetitiveLapFiles (
            AttemptId TEXT NOT NULL,
            SegmentId TEXT NOT NULL,
            LapId TEXT NOT NULL,
            ParticipantGeneration INTEGER NOT NULL,
            CaptureSequence INTEGER NOT NULL,
            LapNumber INTEGER NOT NULL,
            FrameCount INTEGER NOT NULL,
            ChannelMask INTEGER NULL,
            RelativePath TEXT NOT NULL,
            DigestSha256 TEXT NOT NULL,
            PayloadDigestSha256 TEXT NOT NULL,
            EvidenceJson TEXT NOT NULL CHECK(json_valid(EvidenceJson)),
            CommittedAtUtc TEXT NOT NULL,
            PRIMARY KEY(AttemptId,SegmentId,LapId),
            UNIQUE(AttemptId,CaptureSequence)
        );
    """;
    /// <summary>
    /// Uses the application's local settings directory as the telemetry root.
    /// </summary>
    public LapTelemetryStore() : this(SeldeVel.Shared.LocalApp.LocalAppSettings.DirectoryPath) { }

    // --- Write Queueing Channel ---
    private readonly ConcurrentQueue<Func<Task>> _writeQueue = new();
    /// <summary>
    /// Admits one drain at a time; DrainWriteQueueAsync waits with a zero timeout, so a second
    /// drain attempt returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _queueLock = new(1, 1);

    /// <summary>
    /// The root must be fully qualified, so relative paths never depend on the process working
    /// directory. Directories are created here, but the database schema is only created on the
    /// first data call.
    /// </summary>
    public LapTelemetryStore(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)) throw new ArgumentException("A fully qualified telemetry root is required.", nameof(root));
        _root = Path.GetFullPath(root);
        Lifecycle = new SessionLifecycleStore(_root);
        _lapsDir = Path.Combine(_root, "laps");
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(_lapsDir);

        // The database file sits directly under the root, next to the laps directory.
        _connectionString = $"Data Source={Path.Combine(_root, "telemetry.db")}";
    }

    /// <summary>
    /// Base schema setup, run at the start of most session calls: sets WAL mode, creates the
    /// session, lap index and checkpoint tables, adds columns that older databases lack, and
    /// rewrites session names that match the mojibake pattern.
    /// </summary>
    private async Task EnsureInitializedAsync()
    {
        if (_initialized) return;
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // WAL: в rollback-журнале COMMIT ждет, пока читатели отпустят файл (SQLITE_BUSY);
        // в WAL читатели запись не блокируют.
        // synchronous=NORMAL в WAL при сбое питания может откатить самое большее последнюю
        // транзакцию, зато убирает лишний fsync на каждый COMMIT.
        await connection.ExecuteAsync("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");

        // Sessions holds one header per session; LapFrames indexes each saved lap with either
        // inline FramesJson or a ParquetPath; PistaSessionCheckpoints holds one checkpoint per
        // session.
        await connection.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS Sessions (
                SessionId TEXT PRIMARY KEY,
                SimulatorId TEXT,
                TrackName TEXT,
                CarModel TEXT,
                CreatedAt TEXT,
                TrackOutlineJson TEXT,
                CaptureProfile TEXT,
                CaptureSchema TEXT,
                CaptureCoverageJson TEXT,
                CarId TEXT,
                TrackId TEXT,
                LayoutId TEXT,
                LayoutKind TEXT
            );

            CREATE TABLE IF NOT EXISTS LapFrames (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SessionId TEXT,
                LapNumber INTEGER,
                FrameCount INTEGER,
                FramesJson TEXT,
                ParquetPath TEXT,
                SequenceIndex INTEGER,
                FOREIGN KEY(SessionId) REFERENCES Sessions(SessionId)
            );
            
            CREATE INDEX IF NOT EXISTS IX_LapFrames_SessionLap ON LapFrames(SessionId, LapNumber);

            -- PISTA only: the session request as of the last confirmed official lap, written in that lap's index transaction.
            CREATE TABLE IF NOT EXISTS PistaSessionCheckpoints (
                SessionId TEXT PRIMARY KEY,
                OwnerId TEXT NOT NULL,
                LapCount INTEGER NOT NULL,
                SummaryJson TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            );
        """);

        // Each ALTER is tried separately: on a database that already has the column it fails and
        // the failure is ignored, so an older database gains exactly the missing columns and a new
        // one is left unchanged.
        try { await connection.ExecuteAsync("ALTER TABLE LapFrames ADD COLUMN ParquetPath TEXT;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE LapFrames ADD COLUMN SequenceIndex INTEGER;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE LapFrames ADD COLUMN ChannelMask INTEGER;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE Sessions ADD COLUMN CaptureProfile TEXT;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE Sessions ADD COLUMN CaptureSchema TEXT;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE Sessions ADD COLUMN CaptureCoverageJson TEXT;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE Sessions ADD COLUMN CarId TEXT;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE Sessions ADD COLUMN TrackId TEXT;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE Sessions ADD COLUMN LayoutId TEXT;"); } catch { }
        try { await connection.ExecuteAsync("ALTER TABLE Sessions ADD COLUMN LayoutKind TEXT;"); } catch { }

        // --- Миграция: исправление мохибаке (mojibake) и ресанитизация UTF-8 ---
        try
        {
            // Only sessions whose names match the LIKE pattern are read; both names of each such
            // row are passed through FixMojibake and written back together. The whole block is
            // inside a try, so a failure here does not stop initialization.
            var rows = (await connection.QueryAsync<(string SessionId, string TrackName, string CarModel)>(
                "SELECT SessionId, TrackName, CarModel FROM Sessions WHERE TrackName LIKE '%\u00c3%' OR CarModel LIKE '%\u00c3%';")).ToList();
            foreach (var row in rows)
            {
                var fixedTrack = TextEncodingHelper.FixMojibake(row.TrackName);
                var fixedCar   = TextEncodingHelper.FixMojibake(row.CarModel);
                await connection.ExecuteAsync(
                    "UPDATE Sessions SET TrackName = @Track, CarModel = @Car WHERE SessionId = @SessionId;",
                    new { Track = fixedTrack, Car = fixedCar, SessionId = row.SessionId });
            }
        }
        catch { }

        // Reached only after every step above; if opening or a schema statement threw, the flag
        // stays false and the next call repeats the setup.
        _initialized = true;
    }

    // --- Управление сессиями ---
    public Task RegisterSessionAsync(Guid sessionId, string simulatorId, string trackName, string carModel)
        => RegisterSessionAsync(sessionId, simulatorId, trackName, carModel, null, null);

    /// <summary>
    /// Creates the session header once: INSERT OR IGNORE keeps the first registration, so later
    /// calls with other names or capture data change nothing. Names go through
    /// TextEncodingHelper.Sanitize, and the whole capture object is serialized into
    /// CaptureCoverageJson. Without a producer lease the method returns without writing.
    /// </summary>
    public async Task RegisterSessionAsync(Guid sessionId, string simulatorId, string trackName, string carModel, SeldeVel.Shared.DTOs.SessionCaptureDto? capture = null, SessionIdentity? identity = null)
    {
        using var lease = await Lifecycle.AcquireProducerAsync(sessionId).ConfigureAwait(false);
        if (lease == null) return;
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await connection.ExecuteAsync(@"
            INSERT OR IGNORE INTO Sessions
                (SessionId, SimulatorId, TrackName, CarModel, CreatedAt, CaptureProfile, CaptureSchema, CaptureCoverageJson, CarId, TrackId, LayoutId, LayoutKind)
            VALUES
                (@SessionId, @SimulatorId, @TrackName, @CarModel, @CreatedAt, @CaptureProfile, @CaptureSchema, @CaptureCoverageJson, @CarId, @TrackId, @LayoutId, @LayoutKind);",
            new {
                SessionId = sessionId.ToString(),
                SimulatorId = simulatorId,
                TrackName = TextEncodingHelper.Sanitize(trackName),
                CarModel = TextEncodingHelper.Sanitize(carModel),
                CreatedAt = DateTime.UtcNow.ToString("o"),
                CaptureProfile = capture?.CaptureProfile,
                CaptureSchema = capture?.Schema,
                CaptureCoverageJson = capture is null ? null : JsonSerializer.Serialize(capture),
                CarId = identity?.CarId, TrackId = identity?.TrackId, LayoutId = identity?.LayoutId, LayoutKind = identity?.LayoutKind
            });
    }

    /// <summary>
    /// Returns null when the session row is missing, since the value tuple then defaults to all
    /// nulls, or when car, track and layout kind are all empty. A layout kind other than "named" or
    /// "default" becomes null, and LayoutId is kept only for "named". Example: ("c1", "t1", "x",
    /// "default") yields SessionIdentity("c1", "t1", "default", null).
    /// </summary>
    public async Task<SessionIdentity?> LoadSessionIdentityAsync(Guid sessionId)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var row = await connection.QuerySingleOrDefaultAsync<(string? CarId, string? TrackId, string? LayoutId, string? LayoutKind)>(
            "SELECT CarId, TrackId, LayoutId, LayoutKind FROM Sessions WHERE SessionId=@SessionId;", new { SessionId = sessionId.ToString() });
        if (string.IsNullOrEmpty(row.CarId) && string.IsNullOrEmpty(row.TrackId) && string.IsNullOrEmpty(row.LayoutKind)) return null;
        var kind = row.LayoutKind is "named" or "default" ? row.LayoutKind : null;
        return new SessionIdentity(row.CarId ?? "", row.TrackId ?? "", kind, kind == "named" ? row.LayoutId : null);
    }

    /// <summary>
    /// Replaces the three capture columns of an existing session; for an unknown session the UPDATE
    /// matches nothing and no error is raised.
    /// </summary>
    public async Task SaveSessionCaptureAsync(Guid sessionId, SeldeVel.Shared.DTOs.SessionCaptureDto capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        using var lease = await Lifecycle.AcquireProducerAsync(sessionId).ConfigureAwait(false);
        if (lease == null) return;
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await connection.ExecuteAsync("""
            UPDATE Sessions
            SET CaptureProfile=@CaptureProfile, CaptureSchema=@CaptureSchema, CaptureCoverageJson=@CaptureCoverageJson
            WHERE SessionId=@SessionId;
            """, new { SessionId = sessionId.ToString(), capture.CaptureProfile, CaptureSchema = capture.Schema, CaptureCoverageJson = JsonSerializer.Serialize(capture) });
    }

    /// <summary>
    /// Returns null for a missing session, a blank column or JSON that does not deserialize; other
    /// failures propagate.
    /// </summary>
    public async Task<SeldeVel.Shared.DTOs.SessionCaptureDto?> LoadSessionCaptureAsync(Guid sessionId)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var json = await connection.ExecuteScalarAsync<string?>("SELECT CaptureCoverageJson FROM Sessions WHERE SessionId=@SessionId;", new { SessionId = sessionId.ToString() });
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<SeldeVel.Shared.DTOs.SessionCaptureDto>(json); }
        catch (JsonException) { return null; }
    }

    // --- Сохранение и чтение кадров ---

    public Task SaveLapFramesAsync(Guid sessionId, int lapNumber, List<TelemetryFrameSlim> frames, List<float[]>? trackOutline = null)
        => SaveLapFramesAsync(sessionId, lapNumber, 0, frames, trackOutline);

    /// <summary>
    /// Direct save path; it awaits the same PersistCoreAsync the queue uses, so errors reach the
    /// caller directly.
    /// </summary>
    public async Task SaveLapFramesAsync(Guid sessionId, int lapNumber, int sequenceIndex,
        List<TelemetryFrameSlim> frames, List<float[]>? trackOutline = null, long? channelMask = null)
    {
        // Null or empty frame lists are skipped without creating a file or index row.
        if (frames == null || frames.Count == 0) return;
        // Direct callers must obey the same lifecycle as EnqueueSaveAsync. The queue remains
        // a liveness mechanism, never a second prerequisite.
        await PersistCoreAsync(sessionId, lapNumber, sequenceIndex, frames, trackOutline, channelMask);
    }

    // Asynchronous channel save (QUEUING SEMANTICS):
    public Task EnqueueSaveAsync(Guid sessionId, int lapNumber, int sequenceIndex,
        List<TelemetryFrameSlim> frames, List<float[]>? trackOutline = null, long? channelMask = null)
    {
        // Empty input completes at once without queuing a job.
        if (frames == null || frames.Count == 0) return Task.CompletedTask;

        // Create a copy of the frame lists before adding to the queue to ensure thread safety
        var snapshot = frames.ToList();
        // ToList copies the list only: frame objects and outline arrays stay shared, so changes to
        // them after enqueueing can still reach the saved lap.
        var outline = trackOutline != null ? trackOutline.ToList() : null;

        // The returned task completes with this lap's save, whichever drain runs it.
        var saved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The job reports its outcome through the TaskCompletionSource, so the drain loop itself
        // never sees a save failure; RunContinuationsAsynchronously keeps the caller's
        // continuation off the draining thread.
        _writeQueue.Enqueue(async () =>
        {
            try { await PersistCoreAsync(sessionId, lapNumber, sequenceIndex, snapshot, outline, channelMask); saved.SetResult(); }
            catch (Exception ex) { saved.SetException(ex); }
        });

        // Fire-and-forget background queue-draining loop
        _ = Task.Run(DrainWriteQueueAsync);
        // Completes when this lap has been written or has failed, regardless of which Task.Run
        // drain executed it.
        return saved.Task;
    }

    /// <summary>
    /// Writes the Parquet file first and the index row second. A non-positive sequence is replaced
    /// by NextSequenceAsync, the session's row count plus one. Example: a session with 3 indexed
    /// rows, sequence 0 and lap 4 gets "&lt;id&gt;/lap_0004_4.parquet". File.Create replaces a file
    /// of the same name. Without a producer lease nothing is written.
    /// </summary>
    private async Task PersistCoreAsync(Guid sessionId, int lapNumber, int sequenceIndex,
        List<TelemetryFrameSlim> frames, List<float[]>? trackOutline, long? channelMask)
    {
        using var lease = await Lifecycle.AcquireProducerAsync(sessionId).ConfigureAwait(false);
        if (lease == null) return;
        await EnsureInitializedAsync();

        // Folder names use the 32-digit "N" form while the database key uses the default
        // hyphenated form; both must stay as they are, because reads rebuild paths and keys the
        // same way.
        Directory.CreateDirectory(Path.Combine(_lapsDir, sessionId.ToString("N")));
        sequenceIndex = sequenceIndex > 0 ? sequenceIndex : await NextSequenceAsync(sessionId);
        string parquetRelPath = Path.Combine(sessionId.ToString("N"), $"lap_{sequenceIndex:D4}_{lapNumber}.parquet");
        string parquetAbsPath = Path.Combine(_lapsDir, parquetRelPath);

        // Serialize the SAME row model used by a read, so a committed .parquet file
        // always reads back into the same frames.
        var parquetData = frames.Select(LapParquetRow.FromFrame).ToList();
        // The file is complete before the transaction starts; if the insert below fails, the file
        // remains without an index row, which the folder scan in LoadFromSessionFolderAsync can
        // still find.
        await using (var fs = File.Create(parquetAbsPath))
            await ParquetSerializer.SerializeAsync(parquetData, fs, LapParquetOptions);

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        // One transaction covers the lap row and the outline update, so either both are stored or
        // neither is.
        using var tx = connection.BeginTransaction();

        await connection.ExecuteAsync(@"
            INSERT INTO LapFrames (SessionId, LapNumber, FrameCount, ParquetPath, SequenceIndex, ChannelMask)
            VALUES (@SessionId, @LapNumber, @FrameCount, @ParquetPath, @SequenceIndex, @ChannelMask);", new
        {
            SessionId = sessionId.ToString(),
            LapNumber = lapNumber,
            FrameCount = frames.Count,
            ParquetPath = parquetRelPath.Replace('\\', '/'), // Normalized forward slashes in SQLite
            SequenceIndex = sequenceIndex,
            ChannelMask = channelMask
        }, tx);

        // The outline is written only while the session has none, so the first lap that carries an
        // outline fixes it.
        if (trackOutline != null && trackOutline.Count > 0)
        {
            var outlineJson = JsonSerializer.Serialize(trackOutline);
            await connection.ExecuteAsync(@"
                UPDATE Sessions
                SET TrackOutlineJson = @OutlineJson
                WHERE SessionId = @SessionId AND (TrackOutlineJson IS NULL OR TrackOutlineJson = '');", new
            {
                OutlineJson = outlineJson,
                SessionId = sessionId.ToString()
            }, tx);
        }

        // A synchronous Commit on the async path; the disposal of the transaction without commit
        // on an exception rolls back the row.
        tx.Commit();
    }

    /// <summary>
    /// Durable, confirmed-lap save (PISTA only): the lap rows, the track outline and the
    /// session request up to the lap go into ONE transaction, so a crash or kill can only
    /// leave the complete previous state or the complete one - never a lap without history
    /// or history without a lap. File and row are written under one sequence identifier:
    /// re-saving the same lap converges instead of double-writing, and a colliding
    /// slot that holds a different lap fails without changing anything.
    /// The transaction uses BEGIN IMMEDIATE (autocommit BEGIN is DEFERRED: on SQLITE_BUSY
    /// it cannot be retried in place, so a busy slot aborted the whole save).
    /// </summary>
    public async Task SaveLapFramesConfirmedAsync(Guid sessionId, int lapNumber, int sequenceIndex,
        IReadOnlyList<TelemetryFrameSlim> frames, List<float[]>? trackOutline = null, long? channelMask = null,
        CreateSessionRequest? summary = null, string? owner = null)
    {
        // A confirmed lap needs a real session id, a non-negative lap number, a sequence index of
        // at least 1 and at least one frame; anything else throws before any file or row is
        // touched.
        if (sessionId == Guid.Empty || lapNumber < 0 || sequenceIndex <= 0 || frames == null || frames.Count == 0)
            throw new ArgumentException("A confirmed lap needs a session, a positive sequence and at least one frame.");
        // Unlike PersistCoreAsync, a missing producer lease is an error here, so a confirmed save
        // never silently disappears.
        using var producer = await Lifecycle.AcquireProducerAsync(sessionId).ConfigureAwait(false)
            ?? throw new IOException("This session was deleted.");
        // The checkpoint is validated before any write, so an inconsistent summary fails with
        // nothing changed on disk or in the database.
        string? checkpointJson = summary == null ? null : SerializeCheckpoint(sessionId, lapNumber, sequenceIndex, summary);
        await EnsureInitializedAsync().ConfigureAwait(false);
        var lapsRoot = Path.Combine(_lapsDir, sessionId.ToString("N"));
        // Same naming as PersistCoreAsync, so a lap saved by either path under the same sequence
        // and lap number maps to the same file.
        var parquetRel = Path.Combine(sessionId.ToString("N"), $"lap_{sequenceIndex:D4}_{lapNumber}.parquet");
        var parquetAbs = Path.Combine(_lapsDir, parquetRel);
        var rows = frames.Select(LapParquetRow.FromFrame).ToList();
        // Content digest of the rows as written; the row-level comparison makes a re-save converge
        // on an existing file whose rows are equal even if its bytes differ.
        var expected = ComputeRowsDigest(rows);
        Directory.CreateDirectory(lapsRoot);
        // An existing final file is accepted only if it decodes to the same count and digest;
        // otherwise InvalidDataException is thrown and the file is left untouched.
        if (File.Exists(parquetAbs))
            await RequireExactLapFileAsync(parquetAbs, rows.Count, expected).ConfigureAwait(false);
        else
        {
            // The temporary file lives in the same session folder, so the Move below is a rename
            // within one directory tree; the leading dot and random name keep it out of the
            // lap_*.parquet patterns used by the folder scan.
            var temporary = Path.Combine(lapsRoot, $".{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew refuses an existing name, so two writers never share a temporary file.
                await using (var fileStream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                {
                    await ParquetSerializer.SerializeAsync(rows, fileStream, LapParquetOptions).ConfigureAwait(false);
                    await fileStream.FlushAsync().ConfigureAwait(false);
                    fileStream.Flush(true); // the index must not point at a file that is gone after a power loss
                }
                // Reads the temporary file back before it gets its final name, so a file that does
                // not decode to these rows is never published.
                await RequireExactLapFileAsync(temporary, rows.Count, expected).ConfigureAwait(false);
                // overwrite: false makes a concurrent writer that already placed the final file
                // show up as an exception here instead of being replaced.
                try { File.Move(temporary, parquetAbs, overwrite: false); }
                catch (Exception moved) when (moved is IOException or UnauthorizedAccessException)
                {
                    // Only ANOTHER WRITER's final name counts as the requested lap. An antivirus lock
                    // or a permissions failure remains a failure.
                    if (!File.Exists(parquetAbs)) throw;
                    // The other writer's file is accepted only if it holds exactly these rows;
                    // otherwise its difference is reported and the original exception is not
                    // rethrown.
                    await RequireExactLapFileAsync(parquetAbs, rows.Count, expected).ConfigureAwait(false);
                }
            }
            finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        // The index key uses the default hyphenated form, matching RegisterSessionAsync.
        var key = sessionId.ToString();
        var relative = parquetRel.Replace('\\', '/');
        // The confirmed index write uses a synchronous=FULL connection, like the competitive path.
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await connection.ExecuteAsync("BEGIN IMMEDIATE;").ConfigureAwait(false); // connection-level tx: the index transaction must never half-write the lap
        try
        {
            // Committing against a missing header would create half-states (a LapFrames row of a non-existent session). It must fail before any lap row arrives.
            if (await connection.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM Sessions WHERE SessionId=@Key;", new { Key = key }).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("The session header is missing; the lap index is not written without it.");
            // All rows already indexed under this sequence; more than one, or one that differs,
            // counts as a conflict.
            var existing = (await connection.QueryAsync<ConfirmedLapIndexRow>(
                @"SELECT Id, LapNumber, FrameCount, FramesJson, ParquetPath, ChannelMask FROM LapFrames
                WHERE SessionId=@Key AND SequenceIndex=@Seq;", new { Key = key, Seq = sequenceIndex }).ConfigureAwait(false)).ToList();
            // No row yet: insert it. An identical existing row falls through both branches, which
            // makes a repeated save of the same lap a no-op for the index. Example: a retry with
            // the same lap, count, path and mask passes; the same sequence holding lap 5 instead
            // of lap 4 throws.
            if (existing.Count == 0)
                await connection.ExecuteAsync(@"
                    INSERT INTO LapFrames (SessionId, LapNumber, FrameCount, ParquetPath, SequenceIndex, ChannelMask)
                    VALUES (@Key, @Lap, @Count, @Path, @Seq, @Mask);",
                    new { Key = key, Lap = lapNumber, Count = rows.Count, Path = relative, Seq = sequenceIndex, Mask = channelMask }).ConfigureAwait(false);
            else if (existing.Count != 1 || existing[0].LapNumber != lapNumber || existing[0].FrameCount != rows.Count
                || existing[0].ParquetPath != relative || existing[0].ChannelMask != channelMask || !string.IsNullOrEmpty(existing[0].FramesJson))
                throw new InvalidDataException("The lap index conflicts with this lap; nothing was changed.");
            // Fills the outline only if the session has none, inside the same transaction as the
            // lap row.
            if (trackOutline != null && trackOutline.Count > 0)
                await connection.ExecuteAsync(@"
                    UPDATE Sessions SET TrackOutlineJson=@Outline
                    WHERE SessionId=@Key AND (TrackOutlineJson IS NULL OR TrackOutlineJson='');",
                    new { Outline = JsonSerializer.Serialize(trackOutline), Key = key }).ConfigureAwait(false);
            // The checkpoint is written inside the open transaction; WritePistaCheckpointAsync
            // sees the row just inserted and can make the whole save fail.
            if (checkpointJson != null)
                await WritePistaCheckpointAsync(connection, key, sequenceIndex, owner ?? "", checkpointJson).ConfigureAwait(false);
            // Commits the lap row, outline and checkpoint together.
            await connection.ExecuteAsync("COMMIT;").ConfigureAwait(false);
        }
        catch
        {
            try { await connection.ExecuteAsync("ROLLBACK;").ConfigureAwait(false); } catch { } // the original error is the interesting one
            throw;
        }
    }

    /// <summary>
    /// SHA-256 over each row serialized as JSON with nulls omitted, each followed by a newline
    /// byte, returned as uppercase hex. Example: rows A and B hash "A\nB\n". It is compared only
    /// with other results of this method, never with stored digests.
    /// </summary>
    private static string ComputeRowsDigest(IReadOnlyList<LapParquetRow> rows)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (LapParquetRow row in rows)
        {
            hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(row, CommitRowJsonOptions));
            hash.AppendData([(byte)'\n']);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Verifies that a lap file decodes to exactly the expected rows without changing it. Decoding
    /// errors become InvalidDataException, while IO and permission errors pass through unchanged so
    /// callers can tell a locked file from a corrupt one.
    /// </summary>
    private static async Task RequireExactLapFileAsync(string path, int count, string expectedDigest)
    {
        List<LapParquetRow> actual;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            actual = (await ParquetSerializer.DeserializeAsync<LapParquetRow>(stream).ConfigureAwait(false)).Data.ToList();
        }
        catch (Exception exception) when (exception is not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidDataException("The lap file '" + Path.GetFileName(path) + "' is not readable and was left untouched.", exception);
        }
        // A count mismatch or a digest mismatch both throw; the file is left for inspection.
        if (actual.Count != count || ComputeRowsDigest(actual) != expectedDigest)
            throw new InvalidDataException("The lap file '" + Path.GetFileName(path) + "' differs from this lap and was left untouched.");
    }

    /// <summary>
    /// Returns only the frames of the trace; an unknown lap yields an empty list.
    /// </summary>
    public async Task<List<TelemetryFrameSlim>> LoadLapFramesAsync(Guid sessionId, int sequenceIndex, int lapNumber, int lapTimeMs = 0)
        => (await LoadLapTraceAsync(sessionId, sequenceIndex, lapNumber, lapTimeMs)).Frames;

    /// <summary>
    /// Report path: no AMS2 healing is applied.
    /// </summary>
    public async Task<LapTraceFile> LoadLapTraceAsync(Guid sessionId, int sequenceIndex, int lapNumber, int lapTimeMs = 0)
        => await LoadLapTraceCoreAsync(sessionId, sequenceIndex, lapNumber, lapTimeMs, analysis: false);

    // The trace exposed by the analysis routes: AMS2 traces are additionally healed at read time.
    public Task<LapTraceFile> LoadAnalysisLapTraceAsync(Guid sessionId, int sequenceIndex, int lapNumber, int lapTimeMs = 0)
        => LoadLapTraceCoreAsync(sessionId, sequenceIndex, lapNumber, lapTimeMs, analysis: true);

    /// <summary>
    /// Lookup order: a read lease, the index row by sequence index, then by lap number, the
    /// session's simulator, materialization of that row, then a scan of the session folder, and
    /// finally an empty trace. Session ids are compared through LOWER on both sides, so stored keys
    /// of either letter case match.
    /// </summary>
    private async Task<LapTraceFile> LoadLapTraceCoreAsync(Guid sessionId, int sequenceIndex, int lapNumber, int lapTimeMs, bool analysis)
    {
        // Without a read lease the lap is reported as empty rather than throwing.
        using var lease = await Lifecycle.TryAcquireReadAsync(sessionId).ConfigureAwait(false);
        if (lease == null) return new([], null);
        await EnsureInitializedAsync();

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // The query compares session IDs case-insensitively
        var sessionKey = sessionId.ToString();

        // 1. Пытаемся получить пару (ParquetPath и FramesJson)
        (string? Path, string? Json, long? ChannelMask) row = default;

        // Если предоставлен sequenceIndex > 0, ищем только по нему
        if (sequenceIndex > 0)
        {
            // With several rows under one sequence, the lowest Id wins.
            row = await connection.QueryFirstOrDefaultAsync<(string? Path, string? Json, long? ChannelMask)>(@"
                SELECT ParquetPath, FramesJson, ChannelMask
                FROM LapFrames
                WHERE LOWER(SessionId) = LOWER(@SessionId) AND SequenceIndex = @SequenceIndex
                ORDER BY Id ASC
                LIMIT 1;", new
            {
                SessionId = sessionKey,
                SequenceIndex = sequenceIndex
            });
        }

        // Иначе ищем по LapNumber, первая запись
        if (row.Path == null && row.Json == null && lapNumber > 0)
        {
            // Also taken when a row was found by sequence but has neither a path nor JSON, so an
            // empty index row does not block the lap-number lookup.
            row = await connection.QueryFirstOrDefaultAsync<(string? Path, string? Json, long? ChannelMask)>(@"
                SELECT ParquetPath, FramesJson, ChannelMask
                FROM LapFrames
                WHERE LOWER(SessionId) = LOWER(@SessionId) AND LapNumber = @LapNumber
                ORDER BY Id ASC
                LIMIT 1;", new
            {
                SessionId = sessionKey,
                LapNumber = lapNumber
            });
        }

        // The simulator decides the healing and finishing steps applied to the frames below; a
        // missing session gives null.
        var simulatorId = await connection.QueryFirstOrDefaultAsync<string>(@"
            SELECT SimulatorId FROM Sessions
            WHERE LOWER(SessionId) = LOWER(@SessionId)
            LIMIT 1;", new { SessionId = sessionKey });
        // On the analysis path AMS2 traces are healed before they reach any distance math;
        // the report path stays unchanged.
        bool ams2Analysis = analysis && string.Equals(simulatorId, "AMS2", StringComparison.OrdinalIgnoreCase);
        // 3. Десериализуем кадры:
        var fromRow = await MaterializeRowAsync(row, simulatorId, ams2Analysis);
        // An index row that produced frames ends the search; an empty result moves on to the
        // folder scan.
        if (fromRow.Frames.Count > 0) return fromRow;

        // Последняя попытка: если индекс не помог, сами компактные файлы,
        // если они целы, все равно решают задачу.
        var folderTrace = await LoadFromSessionFolderAsync(sessionId, sequenceIndex, lapNumber, lapTimeMs, simulatorId, ams2Analysis);
        // Folder results are returned without a channel mask, since ReadPlayerParquetAsync never
        // sets one.
        if (folderTrace.Frames.Count > 0) return folderTrace;

        // 4. Если данные ещё пишутся/не найдены — возвращаем пустой список
        return new([], null);
    }

    // Materializes one indexed lap row into its trace: the compact Parquet file wins over
    // the JSON, with the JSON fed through the same healing as a file read.
    private async Task<LapTraceFile> MaterializeRowAsync((string? Path, string? Json, long? ChannelMask) row, string? simulatorId, bool ams2Analysis)
    {
        // Prefers the Parquet file; stored forward slashes are turned back into the platform
        // separator before combining with the laps directory.
        if (!string.IsNullOrEmpty(row.Path))
        {
            var fromParquet = await ReadPlayerParquetAsync(Path.Combine(_lapsDir, row.Path.Replace('/', Path.DirectorySeparatorChar)), simulatorId, ams2Analysis);
            // ReadPlayerParquetAsync always returns a null mask, so the result carries the row's
            // ChannelMask.
            if (fromParquet.Frames.Count > 0)
                return fromParquet with { ChannelMask = row.ChannelMask ?? fromParquet.ChannelMask };
        }
        if (!string.IsNullOrEmpty(row.Json))
        {
            // Inline JSON from older rows; a JSON null deserializes to an empty list.
            var frames = JsonSerializer.Deserialize<List<TelemetryFrameSlim>>(row.Json) ?? [];
            // The JSON branch runs the same AMS2 healing and finishing as a file read, so both
            // sources produce comparable frames.
            if (ams2Analysis) frames = Ams2AnalysisTrace.Prepare(frames);
            FinishPlayerFrames(frames, simulatorId);
            return new LapTraceFile(frames, row.ChannelMask);
        }
        return new([], null);
    }

    // When the index has no usable row, the compact file is often still on disk
    // (for example a save whose index update failed).
    private async Task<LapTraceFile> LoadFromSessionFolderAsync(Guid sessionId, int sequenceIndex, int lapNumber, int lapTimeMs, string? simulatorId, bool ams2Analysis)
    {
        // Three attempts in order: the exact file name for sequence and lap, any file of that lap
        // number, and finally the file whose largest lap clock is nearest the requested lap time.
        var dir = Path.Combine(_lapsDir, sessionId.ToString("N"));
        if (!Directory.Exists(dir)) return new([], null);
        // The exact name needs both a sequence and a lap number, because the file name holds both.
        if (sequenceIndex > 0 && lapNumber > 0)
        {
            var direct = await ReadPlayerParquetAsync(Path.Combine(dir, $"lap_{sequenceIndex:D4}_{lapNumber}.parquet"), simulatorId, ams2Analysis);
            if (direct.Frames.Count > 0) return direct;
        }
        // Directory enumeration order is not defined, so with several files of the same lap number
        // the first non-empty one found is used.
        if (lapNumber > 0)
            foreach (var candidate in Directory.GetFiles(dir, $"lap_*_{lapNumber}.parquet"))
            {
                // File names containing ".lmu." are excluded from player traces on both scans.
                if (candidate.Contains(".lmu.", StringComparison.OrdinalIgnoreCase)) continue;
                var trace = await ReadPlayerParquetAsync(candidate, simulatorId, ams2Analysis);
                if (trace.Frames.Count > 0) return trace;
            }
        // Without a lap time there is nothing to compare clocks against, so the search ends here.
        if (lapTimeMs <= 0) return new([], null);
        // Reconstruction without any index help: the file whose own lap clock is closest
        // to the requested lap time (within 15 s) is taken.
        LapTraceFile best = new([], null);
        // Starts above any possible delta so the first plausible file within range is taken.
        int bestDelta = int.MaxValue;
        foreach (var candidate in Directory.GetFiles(dir, "lap_*.parquet"))
        {
            if (candidate.Contains(".lmu.", StringComparison.OrdinalIgnoreCase)) continue;
            var trace = await ReadPlayerParquetAsync(candidate, simulatorId, ams2Analysis);
            int clock = MaxLapClock(trace.Frames);
            if (clock < 30000 || clock > 900000) continue; // implausible lap clock
            int delta = Math.Abs(clock - lapTimeMs);
            // Strict comparison keeps the earlier file on a tie. Example: requested 92000 ms with
            // file clocks 91500, 95000 and 20000 gives deltas 500 and 3000 (20000 fails the
            // plausibility check), so the 91500 ms file wins.
            if (delta < bestDelta && delta <= 15000) { bestDelta = delta; best = trace; }
        }
        return best;
    }

    /// <summary>
    /// A missing file gives an empty trace; otherwise every row becomes a frame, AMS2 healing runs
    /// only on the analysis path, and finishing runs for all.
    /// </summary>
    private static async Task<LapTraceFile> ReadPlayerParquetAsync(string path, string? simulatorId, bool ams2Analysis)
    {
        if (!File.Exists(path)) return new([], null);
        await using var fs = File.OpenRead(path);
        var frames = (await ParquetSerializer.DeserializeAsync<LapParquetRow>(fs)).Data.Select(r => r.ToFrame()).ToList();
        if (ams2Analysis) frames = Ams2AnalysisTrace.Prepare(frames);
        FinishPlayerFrames(frames, simulatorId);
        return new LapTraceFile(frames, null);
    }

    /// <summary>
    /// Simulator names are compared differently: the LMU check is case-sensitive, the PISTA check
    /// ignores case, and a null simulator gets the run-up repair.
    /// </summary>
    private static void FinishPlayerFrames(List<TelemetryFrameSlim> frames, string? simulatorId)
    {
        // LMU pressures stored in kPa are restored to bar; other simulators except PISTA
        // get their lap run-up repaired.
        if (string.Equals(simulatorId, "LeMansUltimate", StringComparison.Ordinal))
            RestoreLmuPressure(frames);
        else if (!string.Equals(simulatorId, "PISTAMotorsport", StringComparison.OrdinalIgnoreCase))
            LapRunUpRepair.Repair(frames);
        // The track distance is prepared on the READ path, so older files render the same
        // as newer ones.
        SplineDistance.PreparePlayerTrace(frames, simulatorId);
    }

    /// <summary>
    /// Returns 0 for an empty trace, which then fails the 30 s plausibility bound in the folder
    /// scan.
    /// </summary>
    private static int MaxLapClock(IReadOnlyList<TelemetryFrameSlim> frames)
    {
        int max = 0;
        foreach (var frame in frames) if (frame.CurrentLapTimeMs > max) max = frame.CurrentLapTimeMs;
        return max;
    }

    /// <summary>
    /// Converts each frame's tyre pressures in place through LmuPressure.ToBarIfStoredAsKpa.
    /// </summary>
    private static void RestoreLmuPressure(List<TelemetryFrameSlim> frames)
    {
        foreach (var frame in frames) LmuPressure.ToBarIfStoredAsKpa(frame.TyrePressures);
    }

    /// <summary>
    /// Reads without a lease; a missing session or empty column gives an empty list.
    /// </summary>
    public async Task<List<float[]>> GetTrackOutlineAsync(Guid sessionId)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var json = await connection.QueryFirstOrDefaultAsync<string>(@"
            SELECT TrackOutlineJson FROM Sessions WHERE SessionId = @SessionId LIMIT 1;",
            new { SessionId = sessionId.ToString() });

        if (string.IsNullOrEmpty(json)) return [];
        return JsonSerializer.Deserialize<List<float[]>>(json) ?? [];
    }

    // --- Миграция из старой JSON базы ---
    public async Task<TelemetryMaintenanceResult> MigrateLegacyJsonToParquetAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // Order matters: backfilling first gives old rows a Parquet path, so the release step in
        // the same run can drop their now duplicated JSON, and VACUUM runs last to reclaim the
        // pages that release freed.
        int backfilled = await BackfillMissingParquetAsync(connection, ct).ConfigureAwait(false);
        int released = await ReleaseDuplicateFramesJsonAsync(connection, ct).ConfigureAwait(false);
        bool vacuumed = await VacuumWhenFreeSpaceIsLargeAsync(connection).ConfigureAwait(false);
        return new TelemetryMaintenanceResult(backfilled, released, vacuumed);
    }

    // Historical JSON without a compact Parquet file: writes Parquet, once per row.
    private async Task<int> BackfillMissingParquetAsync(SqliteConnection connection, CancellationToken ct)
    {
        // Rows with inline JSON but no Parquet path; rows with an empty or null FramesJson are
        // left alone.
        var laps = (await connection.QueryAsync<(long Id, string SessionId, int LapNumber, string FramesJson, string? ParquetPath, int? SequenceIndex)>(@"
            SELECT Id, SessionId, LapNumber, FramesJson, ParquetPath, SequenceIndex
            FROM LapFrames
            WHERE (ParquetPath IS NULL OR ParquetPath = '') AND FramesJson IS NOT NULL AND FramesJson != '';")).ToList();

        int backfilled = 0;
        foreach (var row in laps)
        {
            ct.ThrowIfCancellationRequested();
            // Rows whose JSON holds no frames are skipped and stay as they are.
            var frames = JsonSerializer.Deserialize<List<TelemetryFrameSlim>>(row.FramesJson);
            if (frames == null || frames.Count == 0) continue;
            // Session-scoped guards wrap each individual write, never the whole loop.
            // A long-lived lease over the whole backlog would stall session
            // deletion behind it for the entire migration.
            if (!Guid.TryParse(row.SessionId, out var sid)) continue;
            using var lease = await Lifecycle.TryAcquireReadAsync(sid, ct).ConfigureAwait(false);
            if (lease == null) continue;
            Directory.CreateDirectory(Path.Combine(_lapsDir, sid.ToString("N")));
            // Rows without a sequence use their database Id. Example: Id 57, no sequence, lap 3
            // becomes "<id>/lap_0057_3.parquet".
            int seq = row.SequenceIndex ?? (int)row.Id;
            string rel = Path.Combine(sid.ToString("N"), $"lap_{seq:D4}_{row.LapNumber}.parquet").Replace('\\', '/');
            string abs = Path.Combine(_lapsDir, rel.Replace('/', Path.DirectorySeparatorChar));

            // An existing file of that name is kept as is, and only the index is pointed at it.
            if (!File.Exists(abs))
            {
                await using var fs = File.Create(abs);
                var parquetData = frames.Select(LapParquetRow.FromFrame).ToList();
                await ParquetSerializer.SerializeAsync(parquetData, fs, LapParquetOptions);
            }

            // Each row is updated on its own, outside a transaction, so a cancellation keeps the
            // rows already converted.
            await connection.ExecuteAsync(
                "UPDATE LapFrames SET ParquetPath = @Path, SequenceIndex = @Seq WHERE Id = @Id;",
                new { Path = rel, Seq = seq, Id = row.Id });
            backfilled++;
        }
        return backfilled;
    }

    // Releasing FramesJson is transactional, and only for rows whose Parquet
    // is verified NON-EMPTY on disk.
    private async Task<int> ReleaseDuplicateFramesJsonAsync(SqliteConnection connection, CancellationToken ct)
    {
        // Rows that carry both a Parquet path and inline JSON.
        var candidates = (await connection.QueryAsync<(long Id, string ParquetPath)>(@"
            SELECT Id, ParquetPath
            FROM LapFrames
            WHERE ParquetPath IS NOT NULL AND ParquetPath != ''
              AND FramesJson IS NOT NULL AND FramesJson != '';")).ToList();

        var releasable = new List<long>();
        foreach (var c in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // Absolute stored paths are used as they are; relative ones resolve under the laps
            // directory.
            var abs = Path.IsPathRooted(c.ParquetPath)
                ? c.ParquetPath
                : Path.Combine(_lapsDir, c.ParquetPath.Replace('/', Path.DirectorySeparatorChar));
            // Only existence and a non-zero length are checked; the file content is not decoded
            // here.
            if (File.Exists(abs) && new FileInfo(abs).Length > 0) releasable.Add(c.Id);
        }
        if (releasable.Count == 0) return 0;

        // All releases commit together, so a failure leaves every JSON copy in place.
        using var tx = connection.BeginTransaction();
        foreach (long id in releasable)
            await connection.ExecuteAsync("UPDATE LapFrames SET FramesJson = NULL WHERE Id = @Id;", new { Id = id }, tx).ConfigureAwait(false);
        tx.Commit();
        return releasable.Count;
    }

    // VACUUM only when it will really return at least 32 MiB to the filesystem: VACUUM
    // rewrites the whole file and needs roughly twice the file as free scratch space.
    private static async Task<bool> VacuumWhenFreeSpaceIsLargeAsync(SqliteConnection connection)
    {
        // Reclaimable space is free pages times page size. Example: 10,000 free pages of 4096
        // bytes is about 39 MiB, above the 32 MiB threshold, so VACUUM runs.
        long freePages = Convert.ToInt64(await connection.ExecuteScalarAsync("PRAGMA freelist_count;").ConfigureAwait(false));
        long pageSize = Convert.ToInt64(await connection.ExecuteScalarAsync("PRAGMA page_size;").ConfigureAwait(false));
        if (freePages <= 0 || pageSize <= 0 || freePages * pageSize < 32L * 1024 * 1024) return false;
        // Pooled connections keep read handles that block VACUUM on Windows.
        SqliteConnection.ClearAllPools();
        // Truncating the WAL first folds pending pages into the main file before it is rewritten.
        await connection.ExecuteAsync("PRAGMA wal_checkpoint(TRUNCATE);").ConfigureAwait(false);
        await connection.ExecuteAsync("VACUUM;").ConfigureAwait(false);
        // Re-applies the journal and sync settings on this connection after VACUUM.
        await connection.ExecuteAsync("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;").ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Derives the next sequence from the number of index rows, not the highest sequence. Example:
    /// rows with sequences 1, 2 and 3 give 4.
    /// </summary>
    private async Task<int> NextSequenceAsync(Guid sessionId)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        int n = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM LapFrames WHERE SessionId = @SessionId;", new { SessionId = sessionId.ToString() });
        return n + 1;
    }

    /// <summary>
    /// Runs queued saves one after another in FIFO order; a call that cannot take the lock at once
    /// returns, leaving the queue to the running drainer.
    /// </summary>
    private async Task DrainWriteQueueAsync()
    {
        if (!await _queueLock.WaitAsync(0)) return;
        try
        {
            while (_writeQueue.TryDequeue(out var job))
            {
                // Jobs already pass their own errors to their TaskCompletionSource, so this catch
                // only keeps the loop going.
                try { await job(); } catch { /* Safety catch for fire-and-forget background worker */ }
            }
        }
        finally
        {
            _queueLock.Release();
            // Re-checks after releasing the lock: a job enqueued between the last TryDequeue and
            // Release may have had its own drain attempt refused, and this call picks it up.
            if (!_writeQueue.IsEmpty) await DrainWriteQueueAsync();
        }
    }

    /// <summary>
    /// Shared by both content digests; changing these options changes every computed digest, so
    /// previously written laps would no longer verify.
    /// </summary>
    private static readonly JsonSerializerOptions CommitRowJsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Compression for every lap file; the confirmed path compares decoded rows, while the
    /// competitive path records a whole-file hash per file, so existing files stay valid when this
    /// changes.
    /// </summary>
    private static readonly ParquetOptions LapParquetOptions = new()
    {
        CompressionMethod = CompressionMethod.Brotli,
        CompressionLevel = System.IO.Compression.CompressionLevel.Optimal
    };
    /// <summary>
    /// Must hold the same names as the EventType CHECK in CompetitionJournalSchema;
    /// ValidateJournalEvent refuses anything else before SQLite would.
    /// </summary>
    private static readonly HashSet<string> JournalEventTypes = new(StringComparer.Ordinal)
    {
        "AUTHORIZED", "LAUNCH_INTENT",
        "PROCESS_BOUND", "SEGMENT_OPEN",
        "LAP_OPEN", "LAP_CROSSING",
        "GAP", "SOURCE_EPOCH_CHANGED",
        "SEGMENT_CLOSE", "LAP_COMMIT_INTENT",
        "LAP_DURABLE", "COMPETITION_CLOSED",
        "ATTEMPT_FINISHED", "RECOVERY_OBSERVATION"
    };

    /// <summary>
    /// Nullable columns so old LapFrames rows with nulls still map; a null lap number or frame
    /// count compares unequal to the new lap and counts as a conflict.
    /// </summary>
    private sealed class ConfirmedLapIndexRow
    {
        public long Id { get; set; }
        public long? LapNumber { get; set; }
        public long? FrameCount { get; set; }
        public string? FramesJson { get; set; }
        public string? ParquetPath { get; set; }
        public long? ChannelMask { get; set; }
    }
    /// <summary>
    /// Positional record bound by Dapper from SELECT * on AttemptJournalEvents, so its parameters
    /// follow that table's column names and order.
    /// </summary>
    private sealed record JournalRow(string EventId, string AttemptId, long ParticipantGeneration, string? SegmentId,
        string? LapId, string AgentEpochId, string BootEpochEvidenceJson, long Sequence, string EventType, string QpcTicks,
        string QpcFrequency, string WallClockUtcDiagnostic, string AnchorIdsJson, string PayloadDigest, string? PreviousEventDigest,
        string EventDigest, string PayloadJson);

    /// <summary>
    /// Opens a connection, sets synchronous=FULL and reads the setting back; a value other than 2,
    /// which SQLite reports for FULL, closes the connection and throws. On success the caller owns
    /// and must dispose the returned connection.
    /// </summary>
    private async Task<Microsoft.Data.Sqlite.SqliteConnection> OpenDurableWriterAsync()
    {
        var connection = new Microsoft.Data.Sqlite.SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        await connection.ExecuteAsync(
            "PRAGMA synchronous=FULL;").ConfigureAwait(false);
        if (await connection.ExecuteScalarAsync<long>(
            "PRAGMA synchronous;").ConfigureAwait(false) != 2)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException(
                "Competition journal requires SQLite synchronous=FULL.");
        }
        return connection;
    }
    /// <summary>
    /// Runs the base setup, creates the journal and state tables, then adds columns that older
    /// LapCommitIntents and CompetitiveLapFiles tables lack. Error code 1 is SQLite's generic
    /// error, raised for a duplicate column, and is ignored; any other SQLite error propagates.
    /// </summary>
    public async Task InitializeCompetitionJournalAsync()
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await connection.ExecuteAsync(CompetitionJournalSchema).ConfigureAwait(false);
        await connection.ExecuteAsync(CompetitionStateSchema).ConfigureAwait(false);
        foreach (var addition in new[] { "CaptureSequence INTEGER NOT NULL DEFAULT 0", "LapNumber INTEGER NOT NULL DEFAULT 0", "FrameCount INTEGER NOT NULL DEFAULT 0", "ChannelMask INTEGER NULL", "EvidenceJson TEXT NOT NULL DEFAULT '{}'", "FileDigestSha256 TEXT NULL" })
            try { await connection.ExecuteAsync("ALTER TABLE LapCommitIntents ADD COLUMN " + addition + ";").ConfigureAwait(false); }
            catch (SqliteException caught) when (caught.SqliteErrorCode == 1) { }
        try { await connection.ExecuteAsync("ALTER TABLE CompetitiveLapFiles ADD COLUMN PayloadDigestSha256 TEXT NOT NULL DEFAULT '';").ConfigureAwait(false); }
        catch (SqliteException caught) when (caught.SqliteErrorCode == 1) { }
    }

    /// <summary>
    /// Appends one event to an attempt's hash chain, idempotently. An exact copy of a stored event
    /// commits as a no-op; any other event sharing its EventId, or its attempt's Sequence or
    /// EventDigest, throws. A new event must continue the chain: the first may have sequence 0 or 1
    /// and no previous digest, later ones need sequence last + 1 and the last stored digest.
    /// Example: last stored 5 with digest d5 accepts 6 with d5 and refuses 7. Digests are stored as
    /// given; EventDigest is not recomputed here.
    /// </summary>
    public async Task AppendAttemptJournalEventAsync(AttemptJournalEventDto entry)
    {
        ValidateJournalEvent(entry);
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await using var tx = connection.BeginTransaction();
        var values = JournalValues(entry);
        // IS instead of = on nullable columns so NULL matches NULL in this exact-copy check.
        if (await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM AttemptJournalEvents WHERE EventId=@EventId AND AttemptId=@AttemptId
              AND ParticipantGeneration=@ParticipantGeneration AND SegmentId IS @SegmentId AND LapId IS @LapId
              AND AgentEpochId=@AgentEpochId AND BootEpochEvidenceJson=@BootEpochEvidenceJson AND Sequence=@Sequence
              AND EventType=@EventType AND QpcTicks=@QpcTicks AND QpcFrequency=@QpcFrequency
              AND WallClockUtcDiagnostic=@WallClockUtcDiagnostic AND AnchorIdsJson=@AnchorIdsJson
              AND PayloadDigest=@PayloadDigest AND PreviousEventDigest IS @PreviousEventDigest
              AND EventDigest=@EventDigest AND PayloadJson=@PayloadJson;
            """, values, tx).ConfigureAwait(false) == 1)
        { await tx.CommitAsync().ConfigureAwait(false); return; }
        if (await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM AttemptJournalEvents
            WHERE EventId=@EventId OR (AttemptId=@AttemptId AND (Sequence=@Sequence OR EventDigest=@EventDigest));
            """, values, tx).ConfigureAwait(false) != 0)
            throw new InvalidOperationException("Attempt journal identity conflicts with an existing event.");
        // With no rows the tuple defaults to a null digest, which marks the first event of the
        // attempt.
        var previous = await connection.QueryFirstOrDefaultAsync<(long Sequence, string? EventDigest)>("""
            SELECT Sequence,EventDigest FROM AttemptJournalEvents WHERE AttemptId=@AttemptId ORDER BY Sequence DESC LIMIT 1;
            """, values, tx).ConfigureAwait(false);
        if (previous.EventDigest is null)
        {
            if (entry.Sequence > 1 || entry.PreviousEventDigest is not null)
                throw new InvalidOperationException("The first attempt journal event cannot skip prior events.");
        }
        else if (entry.Sequence != previous.Sequence + 1 || entry.PreviousEventDigest != previous.EventDigest)
            throw new InvalidOperationException("Attempt journal sequence or previous digest is discontinuous.");
        await connection.ExecuteAsync("""
            INSERT INTO AttemptJournalEvents(EventId,AttemptId,ParticipantGeneration,SegmentId,LapId,AgentEpochId,
              BootEpochEvidenceJson,Sequence,EventType,QpcTicks,QpcFrequency,WallClockUtcDiagnostic,AnchorIdsJson,
              PayloadDigest,PreviousEventDigest,EventDigest,PayloadJson)
            VALUES(@EventId,@AttemptId,@ParticipantGeneration,@SegmentId,@LapId,@AgentEpochId,@BootEpochEvidenceJson,
              @Sequence,@EventType,@QpcTicks,@QpcFrequency,@WallClockUtcDiagnostic,@AnchorIdsJson,@PayloadDigest,
              @PreviousEventDigest,@EventDigest,@PayloadJson);
            """, values, tx).ConfigureAwait(false);
        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the chain in sequence order; an empty attempt id throws instead of returning an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<AttemptJournalEventDto>> ListAttemptJournalEventsAsync(Guid attemptId)
    {
        if (attemptId == Guid.Empty) throw new ArgumentException("An attempt is required.", nameof(attemptId));
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        var rows = await connection.QueryAsync<JournalRow>("SELECT * FROM AttemptJournalEvents WHERE AttemptId=@AttemptId ORDER BY Sequence;",
            new { AttemptId = attemptId.ToString("D") }).ConfigureAwait(false);
        return rows.Select(ToJournalEvent).ToList();
    }

    /// <summary>
    /// Registers a commit intent idempotently: an existing OperationId is kept, and the follow-up
    /// count must find the exact same row. ON CONFLICT names only OperationId, so a different
    /// operation for an already used attempt, segment and lap triple violates the other UNIQUE
    /// constraint and raises a SqliteException. A retry after the stored intent became durable or
    /// gained a file digest no longer matches and throws.
    /// </summary>
    public async Task RegisterLapCommitIntentAsync(LocalLapCommitIntent intent)
    {
        ValidateCommitIntent(intent);
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await using var tx = connection.BeginTransaction();
        var values = CommitValues(intent);
        await connection.ExecuteAsync("""
            INSERT INTO LapCommitIntents(OperationId,AttemptId,ParticipantGeneration,SegmentId,LapId,TemporaryRelativePath,
              FinalRelativePath,DigestSha256,State,CreatedAtUtc,CommittedAtUtc,CaptureSequence,LapNumber,FrameCount,ChannelMask,EvidenceJson,FileDigestSha256)
            VALUES(@OperationId,@AttemptId,@ParticipantGeneration,@SegmentId,@LapId,@TemporaryRelativePath,@FinalRelativePath,
              @DigestSha256,@State,@CreatedAtUtc,@CommittedAtUtc,@CaptureSequence,@LapNumber,@FrameCount,@ChannelMask,@EvidenceJson,@FileDigestSha256)
            ON CONFLICT(OperationId) DO NOTHING;
            """, values, tx).ConfigureAwait(false);
        if (await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM LapCommitIntents WHERE OperationId=@OperationId AND AttemptId=@AttemptId
              AND ParticipantGeneration=@ParticipantGeneration AND SegmentId=@SegmentId AND LapId=@LapId
              AND TemporaryRelativePath=@TemporaryRelativePath AND FinalRelativePath=@FinalRelativePath
              AND DigestSha256=@DigestSha256 AND State=@State AND CreatedAtUtc=@CreatedAtUtc
              AND CommittedAtUtc IS @CommittedAtUtc AND CaptureSequence=@CaptureSequence AND LapNumber=@LapNumber
              AND FrameCount=@FrameCount AND ChannelMask IS @ChannelMask AND EvidenceJson=@EvidenceJson
              AND FileDigestSha256 IS @FileDigestSha256;
            """, values, tx).ConfigureAwait(false) != 1)
            throw new InvalidOperationException("Lap commit intent conflicts with the existing identity.");
        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Moves an intent to durable when its content digest matches. A retry with the same timestamp
    /// finds the durable row and returns true; a different timestamp, a different digest, an
    /// unknown operation or invalid input returns false.
    /// </summary>
    public async Task<bool> MarkLapCommitDurableAsync(Guid operationId, string digestSha256, DateTimeOffset committedAtUtc)
    {
        if (operationId == Guid.Empty || !ValidDigest(digestSha256)) return false;
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        var stamp = committedAtUtc.ToUniversalTime().ToString("O");
        if (await connection.ExecuteAsync("""
            UPDATE LapCommitIntents SET State='durable',CommittedAtUtc=@CommittedAtUtc
            WHERE OperationId=@OperationId AND DigestSha256=@DigestSha256 AND State='intent';
            """, new { OperationId = operationId.ToString("D"), DigestSha256 = digestSha256, CommittedAtUtc = stamp }).ConfigureAwait(false) == 1) return true;
        return await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM LapCommitIntents WHERE OperationId=@OperationId AND DigestSha256=@DigestSha256
              AND State='durable' AND CommittedAtUtc=@CommittedAtUtc;
            """, new { OperationId = operationId.ToString("D"), DigestSha256 = digestSha256, CommittedAtUtc = stamp }).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Intents in insertion order by rowid; checked casts throw OverflowException for lap numbers
    /// or frame counts beyond the int range.
    /// </summary>
    public async Task<IReadOnlyList<LocalLapCommitIntent>> ListLapCommitIntentsAsync(Guid attemptId)
    {
        if (attemptId == Guid.Empty) throw new ArgumentException("An attempt is required.", nameof(attemptId));
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        var rows = await connection.QueryAsync<CommitRow>("SELECT * FROM LapCommitIntents WHERE AttemptId=@AttemptId ORDER BY rowid;",
            new { AttemptId = attemptId.ToString("D") }).ConfigureAwait(false);
        return rows.Select(row => new LocalLapCommitIntent(Guid.Parse(row.OperationId), Guid.Parse(row.AttemptId), row.ParticipantGeneration, Guid.Parse(row.SegmentId),
            Guid.Parse(row.LapId), row.TemporaryRelativePath, row.FinalRelativePath, row.DigestSha256, DateTimeOffset.Parse(row.CreatedAtUtc),
            row.State == "durable" ? LocalLapCommitState.Durable : LocalLapCommitState.Intent, row.CommittedAtUtc is null ? null : DateTimeOffset.Parse(row.CommittedAtUtc), row.CaptureSequence,
            checked((int)row.LapNumber), checked((int)row.FrameCount), row.ChannelMask, row.EvidenceJson, row.FileDigestSha256)).ToList();
    }

    /// <summary>
    /// Commits a competitive lap crash-recoverably: computes the content digest, registers or
    /// reuses the intent, then either verifies an already placed final file or writes a staging
    /// file with write-through, verifies it, records its file hash, renames it into place and
    /// verifies again, and finally indexes it. Every step can be repeated by a retry or by
    /// RecoverCompetitiveLapCommitsAsync.
    /// </summary>
    public async Task<CompetitiveLapCommitReceipt> CommitCompetitiveLapAsync(CompetitiveLapCommitRequest request, CancellationToken cancellationToken = default)
    {
        ValidateCompetitiveRequest(request);
        var rows = request.Frames.Select(LapParquetRow.FromFrame).ToList();
        // The raw text is hashed and stored, so evidence that differs only in whitespace gives a
        // different digest.
        var evidence = request.Evidence.GetRawText();
        var digest = ComputeCompetitiveDigest(request, rows, evidence);
        var attemptDirectory = "competition";
        var stagingDirectory = "staging";
        // The staging name depends only on the operation, so a retry of the same operation targets
        // the same temporary file.
        var tempRel = Path.Combine(attemptDirectory, stagingDirectory, $"{request.OperationId:N}.parquet").Replace('\\', '/');
        // The final name holds the capture sequence padded to 8 digits and the lap id. Example:
        // sequence 7 gives "lap_00000007_<lap>.parquet" under the attempt and segment folders.
        var finalRel = Path.Combine("competition", request.AttemptId.ToString("N"), request.SegmentId.ToString("N"), $"lap_{request.CaptureSequence:D8}_{request.LapId:N}.parquet").Replace('\\', '/');
        // CreatedAtUtc is the only field taken from the clock; the retry comparison below leaves
        // it out.
        var proposed = new LocalLapCommitIntent(request.OperationId, request.AttemptId, request.ParticipantGeneration, request.SegmentId, request.LapId, tempRel, finalRel, digest,
            DateTimeOffset.UtcNow, LocalLapCommitState.Intent, null, request.CaptureSequence, request.LapNumber, rows.Count, request.ChannelMask, evidence, null);
        // The UNIQUE(AttemptId,SegmentId,LapId) constraint allows at most one match, so
        // SingleOrDefault cannot see two.
        var existing = (await ListLapCommitIntentsAsync(request.AttemptId).ConfigureAwait(false)).SingleOrDefault(
            item => item.SegmentId == request.SegmentId && item.LapId == request.LapId);
        // State, CreatedAtUtc and FileDigestSha256 are not compared below, so a retry still
        // matches after the intent recorded its file hash or became durable.
        LocalLapCommitIntent intent;
        if (existing is null)
        {
            intent = proposed;
            await RegisterLapCommitIntentAsync(intent).ConfigureAwait(false);
        }
        else if (existing.OperationId == proposed.OperationId && existing.ParticipantGeneration == proposed.ParticipantGeneration &&
            existing.CaptureSequence == proposed.CaptureSequence && existing.LapNumber == proposed.LapNumber &&
            existing.FrameCount == proposed.FrameCount && existing.ChannelMask == proposed.ChannelMask &&
            existing.DigestSha256 == proposed.DigestSha256 && existing.EvidenceJson == proposed.EvidenceJson &&
            existing.TemporaryRelativePath == proposed.TemporaryRelativePath && existing.FinalRelativePath == proposed.FinalRelativePath)
            intent = existing;
        else
            throw new InvalidOperationException("Competitive lap retry conflicts with the existing identity.");

        // Both paths are checked to stay inside the laps directory before any directory is
        // created.
        var tempAbs = ResolveLapRelativePath(tempRel);
        var finalAbs = ResolveLapRelativePath(finalRel);
        Directory.CreateDirectory(Path.GetDirectoryName(tempAbs)!); Directory.CreateDirectory(Path.GetDirectoryName(finalAbs)!);
        // A final file already present means an earlier run got past the rename; it is accepted
        // only after verification and then indexed without rewriting.
        if (File.Exists(finalAbs))
        {
            if (!await VerifyCompetitiveFileAsync(finalAbs, intent, cancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException("The competitive lap identity already has different or corrupt bytes.");
            intent = await EnsureFileDigestAsync(intent, finalAbs, cancellationToken).ConfigureAwait(false);
            return await FinalizeCompetitiveCommitAsync(intent, CompetitiveLapRecoveryState.Durable).ConfigureAwait(false);
        }
        // CreateNew fails with an IOException when a staging file from an earlier run of this
        // operation is still present; RecoverCompetitiveLapCommitsAsync is the path that moves
        // such a file.
        await using (var file = new FileStream(tempAbs, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await ParquetSerializer.SerializeAsync(rows, file, LapParquetOptions, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Flush(true) pushes the bytes to the device before the file is verified and renamed.
            await file.FlushAsync(cancellationToken).ConfigureAwait(false); file.Flush(true);
        }
        // At this point the intent has no file hash, so only the decoded rows and content digest
        // are checked.
        if (!await VerifyCompetitiveFileAsync(tempAbs, intent, cancellationToken).ConfigureAwait(false)) throw new InvalidDataException("The competitive lap temporary failed its digest verification.");
        // The file hash is stored before the rename, so after a crash the renamed file can still
        // be checked byte for byte.
        intent = await EnsureFileDigestAsync(intent, tempAbs, cancellationToken).ConfigureAwait(false);
        // The rename does not overwrite; a final file that appeared meanwhile makes it throw.
        File.Move(tempAbs, finalAbs);
        // Opens the renamed file and calls Flush(true) on it before the index is written.
        await using (var flush = new FileStream(finalAbs, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.WriteThrough)) flush.Flush(true);
        // The second verification now also compares the whole-file hash recorded above.
        if (!await VerifyCompetitiveFileAsync(finalAbs, intent, cancellationToken).ConfigureAwait(false)) throw new InvalidDataException("The competitive lap final failed its digest verification.");
        return await FinalizeCompetitiveCommitAsync(intent, CompetitiveLapRecoveryState.Durable).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves every intent of an attempt after a crash and reports one receipt each, in
    /// registration order. A durable intent is only checked; an intent with a valid final file is
    /// indexed; a valid staging file is renamed into place when no final exists and then indexed;
    /// everything else is reported Unrecoverable. Bad files produce diagnostics, while errors from
    /// finalization or the database propagate.
    /// </summary>
    public async Task<IReadOnlyList<CompetitiveLapCommitReceipt>> RecoverCompetitiveLapCommitsAsync(Guid attemptId, CancellationToken cancellationToken = default)
    {
        var intents = await ListLapCommitIntentsAsync(attemptId).ConfigureAwait(false);
        var results = new List<CompetitiveLapCommitReceipt>(intents.Count);
        foreach (var candidate in intents)
        {
            var intent = candidate; cancellationToken.ThrowIfCancellationRequested();
            var final = ResolveLapRelativePath(intent.FinalRelativePath); var temporary = ResolveLapRelativePath(intent.TemporaryRelativePath);
            if (intent.State == LocalLapCommitState.Durable)
            {
                // Durable intents are not re-indexed; only their file is checked against the
                // recorded digests.
                var valid = File.Exists(final) && await VerifyCompetitiveFileAsync(final, intent, cancellationToken).ConfigureAwait(false);
                results.Add(ToReceipt(intent, valid ? CompetitiveLapRecoveryState.Durable : CompetitiveLapRecoveryState.Unrecoverable, valid ? null : "durable_file_missing_or_invalid"));
                continue;
            }
            if (File.Exists(final) && await VerifyCompetitiveFileAsync(final, intent, cancellationToken).ConfigureAwait(false))
            {
                intent = await EnsureFileDigestAsync(intent, final, cancellationToken).ConfigureAwait(false);
                results.Add(await FinalizeCompetitiveCommitAsync(intent, CompetitiveLapRecoveryState.Recovered).ConfigureAwait(false));
                continue;
            }
            if (File.Exists(temporary) && await VerifyCompetitiveFileAsync(temporary, intent, cancellationToken).ConfigureAwait(false))
            {
                intent = await EnsureFileDigestAsync(intent, temporary, cancellationToken).ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(final)!);
                // An existing final file that failed verification is not replaced, so its
                // verification below fails again and the lap is reported as "commit_file_invalid".
                if (!File.Exists(final)) File.Move(temporary, final);
                if (await VerifyCompetitiveFileAsync(final, intent, cancellationToken).ConfigureAwait(false))
                {
                    results.Add(await FinalizeCompetitiveCommitAsync(intent, CompetitiveLapRecoveryState.Recovered).ConfigureAwait(false));
                    continue;
                }
            }
            // The diagnostic separates files that exist but do not verify from files that are
            // gone.
            results.Add(ToReceipt(intent, CompetitiveLapRecoveryState.Unrecoverable,
                File.Exists(final) || File.Exists(temporary) ? "commit_file_invalid" : "commit_file_missing"));
        }
        return results;
    }
    /// <summary>
    /// Indexes a verified lap file and marks its intent durable in one transaction. The index row
    /// is inserted-or-ignored and then compared on every identity column; the stored CommittedAtUtc
    /// is read back, so a retry reports the time of the first commit. Callers must have recorded
    /// the file hash first, because a missing one throws.
    /// </summary>
    private async Task<CompetitiveLapCommitReceipt> FinalizeCompetitiveCommitAsync(LocalLapCommitIntent intent, CompetitiveLapRecoveryState receiptState)
    {
        await InitializeCompetitionJournalAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await using var tx = connection.BeginTransaction();
        // Uses the intent's own commit time when it has one, otherwise the current time.
        var committedAt = (intent.CommittedAtUtc ?? DateTimeOffset.UtcNow).ToUniversalTime().ToString("O");
        var values = new
        {
            AttemptId = intent.AttemptId.ToString("D"),
            SegmentId = intent.SegmentId.ToString("D"),
            LapId = intent.LapId.ToString("D"),
            intent.ParticipantGeneration,
            intent.CaptureSequence,
            intent.LapNumber,
            intent.FrameCount,
            intent.ChannelMask,
            RelativePath = intent.FinalRelativePath,
            DigestSha256 = intent.FileDigestSha256 ?? throw new InvalidDataException("Competitive lap file digest is missing."),
            PayloadDigestSha256 = intent.DigestSha256,
            intent.EvidenceJson,
            CommittedAtUtc = committedAt,
            OperationId = intent.OperationId.ToString("D")
        };
        await connection.ExecuteAsync("""
            INSERT INTO CompetitiveLapFiles(AttemptId,SegmentId,LapId,ParticipantGeneration,CaptureSequence,LapNumber,
              FrameCount,ChannelMask,RelativePath,DigestSha256,PayloadDigestSha256,EvidenceJson,CommittedAtUtc)
            VALUES(@AttemptId,@SegmentId,@LapId,@ParticipantGeneration,@CaptureSequence,@LapNumber,@FrameCount,@ChannelMask,
              @RelativePath,@DigestSha256,@PayloadDigestSha256,@EvidenceJson,@CommittedAtUtc)
            ON CONFLICT(AttemptId,SegmentId,LapId) DO NOTHING;
            """, values, tx).ConfigureAwait(false);
        if (await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM CompetitiveLapFiles WHERE AttemptId=@AttemptId AND SegmentId=@SegmentId AND LapId=@LapId
              AND ParticipantGeneration=@ParticipantGeneration AND CaptureSequence=@CaptureSequence AND LapNumber=@LapNumber
              AND FrameCount=@FrameCount AND ChannelMask IS @ChannelMask AND RelativePath=@RelativePath
              AND DigestSha256=@DigestSha256 AND PayloadDigestSha256=@PayloadDigestSha256 AND EvidenceJson=@EvidenceJson;
            """, values, tx).ConfigureAwait(false) != 1)
            throw new InvalidOperationException("Competitive lap index conflicts with the committed identity.");
        // COALESCE keeps a commit time already written by MarkLapCommitDurableAsync; the digest
        // condition limits the update to the intent whose content was indexed.
        await connection.ExecuteAsync("""
            UPDATE LapCommitIntents SET State='durable',CommittedAtUtc=COALESCE(CommittedAtUtc,@CommittedAtUtc)
            WHERE OperationId=@OperationId AND DigestSha256=@PayloadDigestSha256;
            """, values, tx).ConfigureAwait(false);
        // Read from the index, not from the value just computed, so a retry returns the time
        // stored by the first successful finalization.
        var committed = await connection.ExecuteScalarAsync<string>("""
            SELECT CommittedAtUtc FROM CompetitiveLapFiles
            WHERE AttemptId=@AttemptId AND SegmentId=@SegmentId AND LapId=@LapId;
            """, values, tx).ConfigureAwait(false) ?? throw new InvalidDataException("Competitive lap commit timestamp is missing.");
        await tx.CommitAsync().ConfigureAwait(false);
        return new CompetitiveLapCommitReceipt(intent.AttemptId, intent.SegmentId, intent.LapId, intent.CaptureSequence, intent.FileDigestSha256!,
            intent.DigestSha256, intent.FinalRelativePath, receiptState, DateTimeOffset.Parse(committed), null);
    }

    /// <summary>
    /// Checks a lap file against an intent: decodes the rows, compares their count, recomputes the
    /// content digest from the intent's stored fields and evidence, and, once the intent knows the
    /// file hash, compares the whole-file SHA-256 too. IO, data and JSON errors become false; other
    /// exceptions, such as cancellation, propagate.
    /// </summary>
    private async Task<bool> VerifyCompetitiveFileAsync(string path, LocalLapCommitIntent intent, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var rows = (await ParquetSerializer.DeserializeAsync<LapParquetRow>(stream, cancellationToken: cancellationToken).ConfigureAwait(false)).Data.ToList();
            if (rows.Count != intent.FrameCount) return false;
            using var evidenceDoc = JsonDocument.Parse(intent.EvidenceJson);
            // The request is rebuilt only to feed the digest, which reads identity fields and rows
            // but not Frames, so an empty frame array is passed.
            var digest = ComputeCompetitiveDigest(new CompetitiveLapCommitRequest(intent.OperationId, intent.AttemptId, intent.ParticipantGeneration,
                intent.SegmentId, intent.LapId, intent.CaptureSequence, intent.LapNumber, Array.Empty<TelemetryFrameSlim>(), intent.ChannelMask, evidenceDoc.RootElement.Clone()), rows, intent.EvidenceJson);
            return digest == intent.DigestSha256 && (intent.FileDigestSha256 is null ||
                await HashFileAsync(path, cancellationToken).ConfigureAwait(false) == intent.FileDigestSha256);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException) { return false; }
    }
    /// <summary>
    /// Content digest: a JSON header with a version tag, attempt, generation, segment, lap, capture
    /// sequence, lap number, channel mask and row count, then the evidence text, then each row,
    /// each part followed by a newline, returned as lowercase hex. OperationId is not included, so
    /// two operations carrying the same lap content produce the same digest.
    /// </summary>
    private static string ComputeCompetitiveDigest(CompetitiveLapCommitRequest request, IReadOnlyList<LapParquetRow> rows, string evidence)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Add(byte[] bytes) { hash.AppendData(bytes); hash.AppendData([(byte)'\n']); }
        Add(JsonSerializer.SerializeToUtf8Bytes(new { digestVersion = "seldevel-competitive-parquet-v1", request.AttemptId, request.ParticipantGeneration,
            request.SegmentId, request.LapId, request.CaptureSequence, request.LapNumber, request.ChannelMask, rows = rows.Count }));
        Add(Encoding.UTF8.GetBytes(evidence));
        foreach (var row in rows) Add(JsonSerializer.SerializeToUtf8Bytes(row, CommitRowJsonOptions));
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Records the file hash of an intent once. If one is already known, the file must match it or
    /// InvalidDataException is thrown; otherwise the hash is written only while the intent is still
    /// in the intent state with no hash, and any other outcome throws. Returns a copy carrying the
    /// hash.
    /// </summary>
    private async Task<LocalLapCommitIntent> EnsureFileDigestAsync(LocalLapCommitIntent intent, string path, CancellationToken cancellationToken)
    {
        var digest = await HashFileAsync(path, cancellationToken).ConfigureAwait(false);
        if (intent.FileDigestSha256 is not null)
        {
            if (intent.FileDigestSha256 != digest) throw new InvalidDataException("Competitive lap physical digest conflicts.");
            return intent;
        }
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        if (await connection.ExecuteAsync("""
            UPDATE LapCommitIntents SET FileDigestSha256=@FileDigestSha256
            WHERE OperationId=@OperationId AND State='intent' AND FileDigestSha256 IS NULL;
            """, new { OperationId = intent.OperationId.ToString("D"), FileDigestSha256 = digest }).ConfigureAwait(false) != 1)
            throw new InvalidOperationException("Competitive lap physical digest could not be persisted.");
        return intent with { FileDigestSha256 = digest };
    }

    /// <summary>
    /// Lowercase hex of the file's SHA-256, 64 characters, the same form ValidDigest and the schema
    /// CHECKs accept.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var bytes = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
    /// <summary>
    /// Turns a stored relative path into an absolute one under the laps directory. Segments must be
    /// non-empty and neither "." nor ".."; the resolved path must still start with the laps
    /// directory plus a separator, compared ignoring case. Example: "competition/../x" fails the
    /// segment rule, and a path whose full form leaves the directory fails the prefix check.
    /// </summary>
    private string ResolveLapRelativePath(string relative)
    {
        if (!ValidRelativePath(relative)) throw new InvalidDataException("Competitive lap path is invalid.");
        var full = Path.GetFullPath(Path.Combine(_lapsDir, relative.Replace('/', Path.DirectorySeparatorChar)));
        var root = _lapsDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Competitive lap path escapes storage.");
        return full;
    }

    /// <summary>
    /// Lap number 0 is accepted while the capture sequence must be positive; evidence must be a
    /// JSON object, not an array or scalar.
    /// </summary>
    private static void ValidateCompetitiveRequest(CompetitiveLapCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.OperationId == Guid.Empty || request.AttemptId == Guid.Empty || request.SegmentId == Guid.Empty || request.LapId == Guid.Empty ||
            request.ParticipantGeneration < 0 || request.CaptureSequence <= 0 || request.LapNumber < 0 || request.Frames is null ||
            request.Frames.Count == 0 || request.Evidence.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Competitive lap commit request is invalid.", nameof(request));
    }
    /// <summary>
    /// Builds a receipt without database access; an unknown file hash becomes the empty string and
    /// the commit time is the intent's, null when it never committed.
    /// </summary>
    private static CompetitiveLapCommitReceipt ToReceipt(LocalLapCommitIntent intent, CompetitiveLapRecoveryState state, string? diagnostic) =>
        new(intent.AttemptId, intent.SegmentId, intent.LapId, intent.CaptureSequence, intent.FileDigestSha256 ?? string.Empty,
            intent.DigestSha256, intent.FinalRelativePath, state, intent.CommittedAtUtc, diagnostic);
    /// <summary>
    /// QpcTicks may be "0" but QpcFrequency must be positive; a default JsonElement has ValueKind
    /// Undefined, so unset evidence or payload is refused, and no anchor id may be empty.
    /// </summary>
    private static void ValidateJournalEvent(AttemptJournalEventDto entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.EventId == Guid.Empty || entry.AttemptId == Guid.Empty || entry.AgentEpochId == Guid.Empty ||
            entry.ParticipantGeneration < 0 || entry.Sequence < 0 || !JournalEventTypes.Contains(entry.EventType) ||
            entry.BootEpochEvidence.ValueKind == JsonValueKind.Undefined || entry.Payload.ValueKind == JsonValueKind.Undefined ||
            !ValidUnsignedInteger(entry.QpcTicks, false) || !ValidUnsignedInteger(entry.QpcFrequency, true) ||
            !ValidDigest(entry.PayloadDigest) || !ValidDigest(entry.EventDigest) ||
            entry.PreviousEventDigest is not null && !ValidDigest(entry.PreviousEventDigest) ||
            entry.AnchorIds.Any(id => id == Guid.Empty))
            throw new ArgumentException("Invalid attempt journal event.", nameof(entry));
    }
    /// <summary>
    /// Temporary and final paths must differ even ignoring case, so a rename never targets its own
    /// source; counts may be 0 here, though CommitCompetitiveLapAsync only sends a positive capture
    /// sequence.
    /// </summary>
    private static void ValidateCommitIntent(LocalLapCommitIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (intent.OperationId == Guid.Empty || intent.AttemptId == Guid.Empty || intent.SegmentId == Guid.Empty ||
            intent.LapId == Guid.Empty || intent.ParticipantGeneration < 0 || !ValidDigest(intent.DigestSha256) ||
            intent.State != LocalLapCommitState.Intent || intent.CommittedAtUtc is not null ||
            !ValidRelativePath(intent.TemporaryRelativePath) || !ValidRelativePath(intent.FinalRelativePath) ||
            string.Equals(intent.TemporaryRelativePath, intent.FinalRelativePath, StringComparison.OrdinalIgnoreCase) ||
            intent.CaptureSequence < 0 || intent.LapNumber < 0 || intent.FrameCount < 0 ||
            !ValidJsonObject(intent.EvidenceJson) || intent.FileDigestSha256 is not null && !ValidDigest(intent.FileDigestSha256))
            throw new ArgumentException("Invalid lap commit intent.", nameof(intent));
    }
    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase fails, which is why the competitive digest
    /// and HashFileAsync lowercase their output.
    /// </summary>
    private static bool ValidDigest(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// 1 to 19 ASCII digits with no leading zero, except a lone "0" which is refused when positive
    /// is set, and the text must parse as a long. Example: "007" fails, "0" passes only when not
    /// positive, and "9223372036854775808" has 19 digits but fails the parse.
    /// </summary>
    private static bool ValidUnsignedInteger(string? value, bool positive)
    {
        if (value is null or { Length: <= 0 or > 19 } || !value.All(char.IsAsciiDigit) || (value.Length > 1 && value[0] == '0') ||
            positive && value == "0") return false;
        return long.TryParse(value, out _);
    }
    /// <summary>
    /// Splits on both separators; any empty segment fails, so leading, trailing or doubled slashes
    /// are refused along with "." and "..".
    /// </summary>
    private static bool ValidRelativePath(string? value) =>
        !string.IsNullOrWhiteSpace(value) && !Path.IsPathFullyQualified(value) && value.Split('/', '\\').All(
            part => part.Length > 0 && part != "." && part != "..");
    /// <summary>
    /// True only for text that parses to a JSON object; blank text or a parse error gives false.
    /// </summary>
    private static bool ValidJsonObject(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        try { using var document = JsonDocument.Parse(value); return document.RootElement.ValueKind == JsonValueKind.Object; }
        catch (JsonException) { return false; }
    }
    /// <summary>
    /// Journal parameters in stored form: Guids in "D" form, JSON elements as raw text, anchor ids
    /// as a JSON array and the wall clock as a UTC "O" string, so the exact-copy check compares
    /// like with like.
    /// </summary>
    private static object JournalValues(AttemptJournalEventDto entry) => new
    {
        EventId = entry.EventId.ToString("D"), AttemptId = entry.AttemptId.ToString("D"), entry.ParticipantGeneration,
        SegmentId = entry.SegmentId?.ToString("D"), LapId = entry.LapId?.ToString("D"), AgentEpochId = entry.AgentEpochId.ToString("D"),
        BootEpochEvidenceJson = entry.BootEpochEvidence.GetRawText(), entry.Sequence, entry.EventType, entry.QpcTicks, entry.QpcFrequency,
        WallClockUtcDiagnostic = entry.WallClockUtcDiagnostic.ToUniversalTime().ToString("O"), AnchorIdsJson = JsonSerializer.Serialize(entry.AnchorIds),
        entry.PayloadDigest, entry.PreviousEventDigest, entry.EventDigest, PayloadJson = entry.Payload.GetRawText()
    };
    /// <summary>
    /// Always writes the intent state with a null commit time, the only shape ValidateCommitIntent
    /// lets through.
    /// </summary>
    private static object CommitValues(LocalLapCommitIntent intent) => new
    {
        OperationId = intent.OperationId.ToString("D"), AttemptId = intent.AttemptId.ToString("D"), intent.ParticipantGeneration,
        SegmentId = intent.SegmentId.ToString("D"), LapId = intent.LapId.ToString("D"), intent.TemporaryRelativePath, intent.FinalRelativePath,
        intent.DigestSha256, State = "intent", CreatedAtUtc = intent.CreatedAtUtc.ToUniversalTime().ToString("O"), CommittedAtUtc = (string?)null,
        intent.CaptureSequence, intent.LapNumber, intent.FrameCount, intent.ChannelMask, intent.EvidenceJson, intent.FileDigestSha256
    };
    /// <summary>
    /// Clone makes each JsonElement independent of the parsed document, so the returned event does
    /// not depend on it.
    /// </summary>
    private static AttemptJournalEventDto ToJournalEvent(JournalRow row) => new()
    {
        EventId = Guid.Parse(row.EventId), AttemptId = Guid.Parse(row.AttemptId), ParticipantGeneration = row.ParticipantGeneration,
        SegmentId = row.SegmentId is null ? null : Guid.Parse(row.SegmentId), LapId = row.LapId is null ? null : Guid.Parse(row.LapId),
        AgentEpochId = Guid.Parse(row.AgentEpochId), BootEpochEvidence = JsonDocument.Parse(row.BootEpochEvidenceJson).RootElement.Clone(),
        Sequence = row.Sequence, EventType = row.EventType, QpcTicks = row.QpcTicks, QpcFrequency = row.QpcFrequency,
        WallClockUtcDiagnostic = DateTimeOffset.Parse(row.WallClockUtcDiagnostic),
        AnchorIds = JsonSerializer.Deserialize<List<Guid>>(row.AnchorIdsJson) ?? [], PayloadDigest = row.PayloadDigest,
        PreviousEventDigest = row.PreviousEventDigest, EventDigest = row.EventDigest,
        Payload = JsonDocument.Parse(row.PayloadJson).RootElement.Clone()
    };
    /// <summary>
    /// LapNumber and FrameCount map as long and are narrowed with checked casts in
    /// ListLapCommitIntentsAsync.
    /// </summary>
    private sealed class CommitRow
    {
        public string OperationId { get; set; } = string.Empty;
        public string AttemptId { get; set; } = string.Empty;
        public long ParticipantGeneration { get; set; }
        public string SegmentId { get; set; } = string.Empty;
        public string LapId { get; set; } = string.Empty;
        public string TemporaryRelativePath { get; set; } = string.Empty;
        public string FinalRelativePath { get; set; } = string.Empty;
        public string DigestSha256 { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string CreatedAtUtc { get; set; } = string.Empty;
        public string? CommittedAtUtc { get; set; }
        public long CaptureSequence { get; set; }
        public long LapNumber { get; set; }
        public long FrameCount { get; set; }
        public long? ChannelMask { get; set; }
        public string EvidenceJson { get; set; } = "{}";
        public string? FileDigestSha256 { get; set; }
    }

    /// <summary>
    /// Serializes checkpoints with default property names; PropertyNameCaseInsensitive affects only
    /// deserialization by code that uses these options.
    /// </summary>
    public static readonly JsonSerializerOptions CheckpointJson = new() { PropertyNameCaseInsensitive = true };

    // The request exactly as PISTA would send it for this session after `lapCount` confirmed
    // laps. Refuses any partial validation: an incomplete checkpoint must never be rebound,
    // and silently storing one would.
    private static string SerializeCheckpoint(Guid sessionId, int lapNumber, int sequenceIndex, CreateSessionRequest summary)
    {
        var laps = summary.Laps;
        // The summary must be this session's and hold exactly sequenceIndex laps, with TotalLaps
        // equal to that count.
        if (summary.ClientSessionId != sessionId || laps == null || laps.Count != sequenceIndex || summary.TotalLaps != laps.Count)
            throw new ArgumentException("The checkpoint is not the committed prefix of this session.");
        // Example: for sequence 3 the laps must carry sequence indexes 1, 2 and 3 in that order.
        for (int i = 0; i < laps.Count; i++)
            if (laps[i].SequenceIndex != i + 1)
                throw new ArgumentException("The checkpoint laps are not a contiguous prefix.");
        // The prefix must end with the lap being committed.
        if (laps[^1].LapNumber != lapNumber)
            throw new ArgumentException("The checkpoint's last lap is not this lap.");
        if (laps.Any(lap => lap.LapTimeMs < 0))
            throw new ArgumentException("The checkpoint holds a lap with a negative time.");
        // Best lap is the smallest positive time among valid laps, or 0 when there is none.
        // Example: valid 95000, invalid 93000 and valid 94000 give 94000.
        int best = laps.Where(lap => lap.IsValid && lap.LapTimeMs > 0).Select(lap => lap.LapTimeMs).DefaultIfEmpty(0).Min();
        if (summary.BestLapTimeMs != best)
            throw new ArgumentException("The checkpoint best lap does not match its laps.");
        // Only a summary that passed every check is serialized.
        return JsonSerializer.Serialize(summary, CheckpointJson);
    }

    // Overwrites the owner's checkpoint with the prefix just committed, in the same
    // transaction as the lap rows: a crash can leave neither the new lap without its
    // checkpoint nor the checkpoint without its lap.
    // A backfill commits a lap below the checkpoint's count: keep the newer prefix.
    private static async Task WritePistaCheckpointAsync(SqliteConnection connection, string key, int sequenceIndex, string owner, string json)
    {
        // Counts distinct indexed sequences from 1 to the new one, including the row inserted
        // earlier in this transaction; the count equals the sequence only when the whole prefix is
        // indexed. Example: sequence 4 with rows 1, 2 and 4 counts 3 and throws, rolling back the
        // lap.
        int contiguous = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(DISTINCT SequenceIndex) FROM LapFrames WHERE SessionId=@Key AND SequenceIndex BETWEEN 1 AND @Seq;",
            new { Key = key, Seq = sequenceIndex }).ConfigureAwait(false);
        if (contiguous != sequenceIndex)
            throw new InvalidDataException("A lap of the checkpointed prefix is not indexed; the checkpoint was not written.");
        // The conditional upsert keeps a stored checkpoint with a higher lap count; an equal or
        // higher count replaces owner, summary and time. Example: backfilling lap 2 under a
        // checkpoint of 5 leaves the checkpoint as is.
        await connection.ExecuteAsync(@"
            INSERT INTO PistaSessionCheckpoints (SessionId, OwnerId, LapCount, SummaryJson, UpdatedAt)
            VALUES (@Key, @Owner, @Seq, @Json, @Now)
            ON CONFLICT(SessionId) DO UPDATE SET OwnerId=excluded.OwnerId, LapCount=excluded.LapCount,
                SummaryJson=excluded.SummaryJson, UpdatedAt=excluded.UpdatedAt
            WHERE excluded.LapCount >= PistaSessionCheckpoints.LapCount;",
            new { Key = key, Owner = owner, Seq = sequenceIndex, Json = json, Now = DateTime.UtcNow.ToString("o") }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns checkpoints ordered by update time then session; rows whose SessionId does not parse
    /// as a Guid are skipped.
    /// </summary>
    public async Task<IReadOnlyList<PistaSessionCheckpoint>> LoadPistaCheckpointsAsync()
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        var rows = await connection.QueryAsync<(string SessionId, string OwnerId, long LapCount, string SummaryJson)>(
            "SELECT SessionId, OwnerId, LapCount, SummaryJson FROM PistaSessionCheckpoints ORDER BY UpdatedAt, SessionId;").ConfigureAwait(false);
        return rows.Where(row => Guid.TryParse(row.SessionId, out _))
            .Select(row => new PistaSessionCheckpoint(Guid.Parse(row.SessionId), row.OwnerId, (int)row.LapCount, row.SummaryJson)).ToList();
    }

    /// <summary>
    /// Deletes through a durable writer without taking a session lease; an unknown session deletes
    /// nothing and raises no error.
    /// </summary>
    public async Task DeletePistaCheckpointAsync(Guid sessionId)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        await using var connection = await OpenDurableWriterAsync().ConfigureAwait(false);
        await connection.ExecuteAsync("DELETE FROM PistaSessionCheckpoints WHERE SessionId=@Key;",
            new { Key = sessionId.ToString() }).ConfigureAwait(false);
    }
}
