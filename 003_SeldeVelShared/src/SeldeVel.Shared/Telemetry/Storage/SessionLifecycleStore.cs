/*
 * Keeps a SQLite ledger of which owner scope (service origin plus account) holds each telemetry
 * session. It also runs a durable per-session deletion state machine (intent, remote_in_flight,
 * remote_confirmed, purging, complete) with remote receipts, upload suppressions and a per-scope
 * sync cursor, plus per-session lock files. Every public call opens its own connection through
 * OpenAsync, which creates the schema once per instance; read-then-write sequences run inside
 * BEGIN IMMEDIATE and roll back on any exception. Captures move Open to Closed, Discarded or
 * Interrupted. Deletions are recorded by RequestDeletionsAsync, started by TryBeginRemoteAsync and
 * settled by RecordRemoteOutcomeAsync or ApplyRemoteDeletionPageAsync, after which
 * ListPurgeWorkAsync hands them to local purging.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Shared.Telemetry.Storage;

public sealed class SessionLifecycleStore
{
    /// <summary>
    /// Normalized absolute data root; the database file and the session-locks directory both live
    /// directly under it.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Points at telemetry.db under the root; every connection this class opens uses it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Set only after the schema transaction commits, and read both before and after taking
    /// _schemaGate, so concurrent first opens on one instance run the DDL once.
    /// </summary>
    private bool _schemaReady;
    /// <summary>
    /// Single-slot async gate around schema creation; released in a finally block even when the DDL
    /// fails or the wait is cancelled.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    /// <summary>
    /// Every statement is CREATE ... IF NOT EXISTS, so re-running it on an existing database
    /// changes nothing. Most tables key on (ServiceOrigin, AccountId, SessionId), so one session id
    /// can have a row under several scopes at once; that is what the shared-session checks below
    /// look for. The Phase and Status CHECK lists must match the strings PhaseText writes and the
    /// literal phase strings used in later SQL.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS SessionOwnership (
            ServiceOrigin TEXT NOT NULL, AccountId TEXT NOT NULL, SessionId TEXT NOT NULL,
            SimulatorId TEXT NULL,
            Provenance TEXT NOT NULL,
            CaptureState TEXT NOT NULL,
            StartedAtUtc TEXT NULL, ClosedAtUtc TEXT NULL,
            TokenFingerprint TEXT NULL,
            RegisteredAtUtc TEXT NOT NULL,
            PRIMARY KEY(ServiceOrigin, AccountId, SessionId));
        CREATE INDEX IF NOT EXISTS IX_SessionOwnership_Session ON SessionOwnership(SessionId);

        CREATE TABLE IF NOT EXISTS SessionDeletionOperations (
            ServiceOrigin TEXT NOT NULL, AccountId TEXT NOT NULL, SessionId TEXT NOT NULL,
            OperationId TEXT NOT NULL,
            Reason TEXT NOT NULL,
            RemoteRequired INTEGER NOT NULL,
            Phase TEXT NOT NULL CHECK(Phase IN ('intent','remote_in_flight','remote_confirmed','purging','complete')),
            WaitReason TEXT NULL,
            CutoffUtc TEXT NULL, BatchId TEXT NULL, EntryId TEXT NULL, ExpectedClosedAtUtc TEXT NULL,
            Attempts INTEGER NOT NULL DEFAULT 0,
            LastResult TEXT NULL, LastError TEXT NULL, NextAttemptUtc TEXT NULL,
            CreatedAtUtc TEXT NOT NULL, UpdatedAtUtc TEXT NOT NULL,
            TokenFingerprint TEXT NULL,
            RemoteSequence INTEGER NULL,
            ContentDigest TEXT NOT NULL, ReserveUnuploaded INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY(ServiceOrigin, AccountId, SessionId));
        CREATE INDEX IF NOT EXISTS IX_SessionDeletionOperations_Phase ON SessionDeletionOperations(Phase);
        CREATE INDEX IF NOT EXISTS IX_SessionDeletionOperations_Session ON SessionDeletionOperations(SessionId);

        CREATE TABLE IF NOT EXISTS RemoteDeletionReceipts (
            ServiceOrigin TEXT NOT NULL, AccountId TEXT NOT NULL, SessionId TEXT NOT NULL,
            Sequence INTEGER NOT NULL, OperationId TEXT NULL, Source TEXT NOT NULL, RecordedAtUtc TEXT NOT NULL,
            PRIMARY KEY(ServiceOrigin, AccountId, SessionId));

        CREATE TABLE IF NOT EXISTS SessionUploadSuppressions (
            ServiceOrigin TEXT NOT NULL, AccountId TEXT NOT NULL, SessionId TEXT NOT NULL,
            PRIMARY KEY(ServiceOrigin, AccountId, SessionId));

        CREATE TABLE IF NOT EXISTS SessionDeletionSyncCursors (
            ServiceOrigin TEXT NOT NULL, AccountId TEXT NOT NULL,
            Cursor TEXT NULL, LastSequence INTEGER NOT NULL DEFAULT 0, UpdatedAtUtc TEXT NOT NULL,
            PRIMARY KEY(ServiceOrigin, AccountId));

        CREATE TABLE IF NOT EXISTS SessionDeletionManifests (
            ServiceOrigin TEXT NOT NULL, AccountId TEXT NOT NULL, SessionId TEXT NOT NULL,
            RootPath TEXT NOT NULL, CapturedAtUtc TEXT NOT NULL,
            PRIMARY KEY(ServiceOrigin, AccountId, SessionId));
        CREATE TABLE IF NOT EXISTS SessionDeletionSteps (
            ServiceOrigin TEXT NOT NULL, AccountId TEXT NOT NULL, SessionId TEXT NOT NULL,
            Ord INTEGER NOT NULL, Kind TEXT NOT NULL, Target TEXT NOT NULL,
            Status TEXT NOT NULL CHECK(Status IN ('pending','done','retained')),
            Detail TEXT NULL, Attempts INTEGER NOT NULL DEFAULT 0, UpdatedAtUtc TEXT NOT NULL,
            PRIMARY KEY(ServiceOrigin, AccountId, SessionId, Ord));
        """;

    /// <summary>
    /// Column names match OwnershipRow property names, which is how Dapper binds them;
    /// RegisteredAtUtc is written but never selected.
    /// </summary>
    private const string OwnershipColumns = """
        ServiceOrigin, AccountId, SessionId, SimulatorId, Provenance, CaptureState, StartedAtUtc, ClosedAtUtc, TokenFingerprint
        """;

    /// <summary>
    /// Values stored in SessionDeletionOperations.WaitReason. ListDueRemoteWorkAsync and
    /// ResumeAfterReauthenticationAsync repeat the first two as SQL literals, so a changed value
    /// must be changed there too.
    /// </summary>
    public const string WaitReauthentication = "reauthentication-required";
    public const string WaitOperationConflict = "operation-conflict";
    public const string WaitCaptureOpen = "capture-open";
    public const string WaitInUse = "session-in-use";
    public const string WaitSharedSessionId = "shared-session-id";
    public const string WaitCleanupUnavailable = "coordinated-cleanup-unavailable";

    /// <summary>
    /// Column names match OperationRow properties for Dapper; the embedded line break is only
    /// whitespace inside the SELECT list.
    /// </summary>
    private const string OperationColumns = "ServiceOrigin, AccountId, SessionId, OperationId, Reason, RemoteRequired, Phase, WaitReason, CutoffUtc, BatchId,\r\n        EntryId, ExpectedClosedAtUtc, Attempts, LastResult, LastError, NextAttemptUtc, CreatedAtUtc, UpdatedAtUtc, TokenFingerprint, RemoteSequence, ContentDigest, ReserveUnuploaded";

    /// <summary>
    /// Picks sessions of one scope that closed strictly before the cutoff and could be cleaned up
    /// automatically, and gives a reason for each one it holds back. The three reads run on one
    /// connection without a transaction.
    /// </summary>
    public async Task<SessionCleanupCandidateSet> EvaluateLocalCandidatesAsync(
        SessionOwnerScope scope,
        DateTimeOffset cutoffUtc,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Deleted and Discarded rows are dropped here, so they are neither candidates nor
        // exclusions.
        var rows = (await connection.QueryAsync<OwnershipRow>(
            "SELECT " + OwnershipColumns + " FROM SessionOwnership WHERE ServiceOrigin=@Origin AND AccountId=@Account AND CaptureState<>'Deleted' AND CaptureState<>'Discarded';",
            new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId) }).ConfigureAwait(false))
            .Select(ToRecord).ToList();
        // Any operation row in this scope, in any phase including complete, marks the session as
        // already being deleted; Guid.Parse throws on a malformed stored id.
        var operations = (await connection.QueryAsync<string>("SELECT SessionId FROM SessionDeletionOperations WHERE ServiceOrigin=@Origin AND AccountId=@Account;", new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId) }).ConfigureAwait(false)).Select(Guid.Parse).ToHashSet();
        // Counts ownership rows across all scopes and all capture states, so a session id also
        // held by another account or by the no-login space is reported as shared.
        var shared = (await connection.QueryAsync<string>("""
            SELECT SessionId FROM SessionOwnership GROUP BY SessionId HAVING COUNT(*) > 1;
            """).ConfigureAwait(false)).Select(Guid.Parse).ToHashSet();
        var candidates = new List<SessionCleanupCandidate>();
        var exclusions = new List<SessionCleanupExclusion>();
        // Oldest close first; rows with no close time sort last through MaxValue, and SessionId
        // breaks ties so the output order is repeatable.
        foreach (var record in rows.OrderBy(r => r.ClosedAtUtc ?? DateTimeOffset.MaxValue).ThenBy(r => r.SessionId))
        {
            string? exclusion = null;
            // Open captures are skipped silently: they appear in neither list.
            if (record.State == SessionCaptureState.Open)
                continue;
            // The order of this chain decides the reported reason. Interrupted wins over a bad
            // date, a bad or missing date wins over the cutoff test, and a session closed at or
            // after the cutoff is skipped without an exclusion. For example, with a cutoff of
            // 10:00, a session closed at 10:00 is skipped and one closed at 09:59 goes on to the
            // operation, shared and lock checks.
            if (record.State == SessionCaptureState.Interrupted)
                exclusion = "capture-interrupted-close-unknown";
            else if (record.ClosedDateCorrupt || record.ClosedAtUtc is not { } closedAtUtc)
                exclusion = "invalid-closed-date";
            else if (closedAtUtc >= cutoffUtc)
                continue;
            else if (operations.Contains(record.SessionId))
                exclusion = "deletion-in-progress";
            else if (shared.Contains(record.SessionId))
                exclusion = WaitSharedSessionId;
            else
            {
                // Probes the exclusive lock only; the using declaration releases it at the end of
                // this block, so a returned candidate is not locked and can be opened again before
                // deletion starts.
                using var exclusive = TryAcquireMaintenance(record.SessionId);
                if (exclusive is null)
                    exclusion = WaitInUse;
            }
            // Exactly one list receives each record that got this far.
            if (exclusion is not null)
                exclusions.Add(new(record.SessionId, exclusion));
            else
                candidates.Add(new(record.SessionId, record.ClosedAtUtc!.Value, record.Provenance));
        }
        // Both lists keep the close-time order built above.
        return new(candidates, exclusions);
    }

    /// <summary>
    /// Exposed so callers and TryOpenLease build paths under the same normalized root.
    /// </summary>
    public string Root => _root;

    /// <summary>
    /// Uses the application settings directory, which must itself be fully qualified or the other
    /// constructor throws.
    /// </summary>
    public SessionLifecycleStore() : this(LocalAppSettings.DirectoryPath) { }
    public SessionLifecycleStore(string root)
    {
        // Blank or relative roots are rejected; GetFullPath then normalizes segments such as "..",
        // and the directory is created so SQLite can create the database file.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)) throw new ArgumentException("A fully qualified data root is required.", nameof(root));
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
        // The builder escapes the path for the connection string; other code may create a Sessions
        // table in this same file, which several methods test for through sqlite_master.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(_root, "telemetry.db") }.ToString();
    }

    internal async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // busy_timeout makes lock waits last up to 8000 ms before failing, WAL lets readers
            // run beside one writer, and synchronous=FULL syncs each commit to disk; busy_timeout
            // and synchronous apply per connection, so they are set on every open.
            await connection.ExecuteAsync("PRAGMA busy_timeout=8000; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;").ConfigureAwait(false);
            // Cheap check first so later opens skip the gate entirely; the repeated check inside
            // the gate handles a racing caller that finished first.
            if (!_schemaReady)
            {
                await _schemaGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (!_schemaReady)
                    {
                        // BEGIN IMMEDIATE takes the write lock, so table creation and the column
                        // upgrade commit together; another process doing the same waits up to the
                        // busy timeout.
                        await BeginAsync(connection).ConfigureAwait(false);
                        try
                        {
                            await connection.ExecuteAsync(Schema).ConfigureAwait(false);
                            // Looks for ReserveUnuploaded in the table's column list; when CREATE
                            // TABLE IF NOT EXISTS met an existing table without it, the column is
                            // added here.
                            if (!await connection.ExecuteScalarAsync<bool>(
                                    "SELECT EXISTS(SELECT 1 FROM pragma_table_info('SessionDeletionOperations') WHERE name='ReserveUnuploaded');").ConfigureAwait(false))
                            {
                                // Adds the column with default 0, then sets 1 on AutoCleanup
                                // operations and on operations whose same-scope ownership row came
                                // from a capture or an adopted upload, the same rule
                                // CreateOperationCoreAsync uses for new rows.
                                await connection.ExecuteAsync("""
                                    ALTER TABLE SessionDeletionOperations ADD COLUMN ReserveUnuploaded INTEGER NOT NULL DEFAULT 0;
                                    UPDATE SessionDeletionOperations SET ReserveUnuploaded=1 WHERE Reason='AutoCleanup' OR EXISTS(
                                      SELECT 1 FROM SessionOwnership w WHERE w.ServiceOrigin=SessionDeletionOperations.ServiceOrigin AND w.AccountId=SessionDeletionOperations.AccountId
                                      AND w.SessionId=SessionDeletionOperations.SessionId AND w.Provenance IN ('Capture','UploadAdopted'));
                                    """).ConfigureAwait(false);
                            }
                            await CommitAsync(connection).ConfigureAwait(false);
                        }
                        catch
                        {
                            // The flag stays false after a rollback, so the next open retries the
                            // whole schema step.
                            await RollbackQuietlyAsync(connection).ConfigureAwait(false);
                            throw;
                        }
                        // Set only after commit, still under the gate, so no caller sees a ready
                        // flag for an uncommitted schema.
                        _schemaReady = true;
                    }
                }
                finally { _schemaGate.Release(); }
            }
            return connection;
        }
        catch
        {
            // Any failure, including cancellation during the gate wait, disposes the half-prepared
            // connection before rethrowing, so callers never receive or leak it.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Lower-case hyphenated form; every id column stores this form, which is why the Sessions
    /// joins need NOCASE and lower().
    /// </summary>
    internal static string Id(Guid value) => value.ToString("D");
    internal static string Utc(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    internal static string? Utc(DateTimeOffset? value) => value is { } v ? Utc(v) : null;
    /// <summary>
    /// Accepts only the round-trip format written by Utc; blank, null or any other text returns
    /// false with a default value, and a parsed value is normalized to UTC.
    /// </summary>
    internal static bool TryParseUtc(string? text, out DateTimeOffset value)
    {
        if (!string.IsNullOrWhiteSpace(text) && DateTimeOffset.TryParseExact(
            text, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        { value = parsed.ToUniversalTime(); return true; }
        value = default;
        return false;
    }
    internal static DateTimeOffset? ParseUtcOrNull(string? text)
        => TryParseUtc(text, out var value) ? value : null;
    /// <summary>
    /// Anonymous parameter object whose Origin, Account and Session names match the @ placeholders
    /// used throughout the single-row queries.
    /// </summary>
    internal static object Key(SessionOwnerScope scope, Guid sessionId) => new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId) };

    /// <summary>
    /// Converts a stored row into a record and flags a corrupt date pair instead of throwing.
    /// Unknown CaptureState or Provenance text still throws from Enum.Parse.
    /// </summary>
    private static SessionOwnershipRecord ToRecord(OwnershipRow row)
    {
        // An all-zero account id means the no-login scope, whatever origin text the row holds.
        var scope = Guid.Parse(row.AccountId) == Guid.Empty
            ? SessionOwnerScope.NoLogin
            : SessionOwnerScope.Create(Guid.Parse(row.AccountId), row.ServiceOrigin);
        var started = ParseUtcOrNull(row.StartedAtUtc);
        var closed = ParseUtcOrNull(row.ClosedAtUtc);
        // Corrupt when either timestamp is present but unparseable, or the close is earlier than
        // the start. For example, start 10:00 with close 09:00 gives corrupt, so the record
        // carries a null close time and the flag, and cleanup reports invalid-closed-date.
        bool corrupt = row.ClosedAtUtc is not null && closed is null
            || row.StartedAtUtc is not null && started is null
            || started is not null && closed is not null && closed < started;
        // A corrupt row never exposes its close time, so callers cannot age a session on a bad
        // date.
        return new SessionOwnershipRecord(
            scope,
            Guid.Parse(row.SessionId),
            Enum.Parse<SessionCaptureState>(row.CaptureState),
            Enum.Parse<SessionProvenance>(row.Provenance),
            started,
            corrupt ? null : closed,
            row.SimulatorId,
            row.TokenFingerprint,
            corrupt);
    }

    /// <summary>
    /// Returns false both when the scope already has a row for this session and when this scope
    /// holds a remote deletion receipt for it; only a real insert returns true.
    /// </summary>
    public async Task<bool> RecordImportedAsync(SessionOwnerScope scope, Guid sessionId, string fingerprint, CancellationToken cancellationToken = default)
    {
        if (sessionId == Guid.Empty) throw new ArgumentException("A session ID is required.", nameof(sessionId));
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Single atomic insert-if-not-tombstoned: never overwrites an existing
        // claim, never fills a tombstoned history back in.
        var rows = await connection.ExecuteAsync("""
            INSERT OR IGNORE INTO SessionOwnership(ServiceOrigin,AccountId,SessionId,Provenance,CaptureState,TokenFingerprint,RegisteredAtUtc)
            SELECT @Origin,@Account,@Session,'LocalImport','Historical',@Fp,@Now
            WHERE NOT EXISTS(SELECT 1 FROM RemoteDeletionReceipts WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session);
            """, new
        {
            Origin = scope.ServiceOrigin,
            Account = Id(scope.AccountId),
            Session = Id(sessionId),
            Fp = fingerprint,
            Now = Utc(DateTimeOffset.UtcNow)
        }).ConfigureAwait(false);
        // One row is the only possible count for this single-row insert.
        return rows == 1;
    }

    /// <summary>
    /// Registers a new Open capture, with provenance chosen by whether the scope is the no-login
    /// space. It refuses, returning false, when the scope already owns the session, holds a
    /// deletion receipt for it, or has any deletion operation for it.
    /// </summary>
    public async Task<bool> RegisterCaptureStartAsync(
        SessionOwnerScope scope,
        string? tokenFingerprint,
        Guid sessionId,
        string simulatorId,
        DateTimeOffset startedAtUtc,
        CancellationToken cancellationToken = default)
    {
        if (sessionId == Guid.Empty) throw new ArgumentException("A session id is required.", nameof(sessionId));
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Both NOT EXISTS checks are scoped to the same origin and account, so a receipt or
        // operation under another scope does not block registration.
        var rows = await connection.ExecuteAsync("""
            INSERT OR IGNORE INTO SessionOwnership(ServiceOrigin, AccountId, SessionId, SimulatorId, Provenance, CaptureState, StartedAtUtc, TokenFingerprint, RegisteredAtUtc)
            SELECT @Origin, @Account, @Session, @Sim, @Prov, 'Open', @Started, @Fp, @Now
            WHERE NOT EXISTS(SELECT 1 FROM RemoteDeletionReceipts WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session)
            AND NOT EXISTS(SELECT 1 FROM SessionDeletionOperations WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session);
            """, new
        {
            Origin = scope.ServiceOrigin,
            Account = Id(scope.AccountId),
            Session = Id(sessionId),
            Sim = simulatorId,
            Prov = (scope.IsNoLogin ? SessionProvenance.NoLoginCapture : SessionProvenance.Capture).ToString(),
            Started = Utc(startedAtUtc),
            Fp = tokenFingerprint,
            Now = Utc(DateTimeOffset.UtcNow)
        });
        // False means nothing was written.
        return rows == 1;
    }

    /// <summary>
    /// Only an Open row with no close time changes, so a repeated close or a close on an
    /// Interrupted row returns false and keeps the first close time.
    /// </summary>
    public async Task<bool> MarkCaptureClosedAsync(SessionOwnerScope scope, Guid sessionId, DateTimeOffset closedAtUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.ExecuteAsync("""
            UPDATE SessionOwnership SET CaptureState='Closed', ClosedAtUtc=@Closed
            WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session AND CaptureState='Open' AND ClosedAtUtc IS NULL;
            """, new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId), Closed = Utc(closedAtUtc) });
        return rows == 1;
    }

    /// <summary>
    /// Only Open rows can be discarded; Discarded rows are then left out of cleanup evaluation but
    /// still appear in ListOwnershipAsync.
    /// </summary>
    public async Task<bool> MarkCaptureDiscardedAsync(SessionOwnerScope scope, Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.ExecuteAsync("""
            UPDATE SessionOwnership SET CaptureState='Discarded'
            WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session AND CaptureState='Open';
            """, new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId) });
        return rows == 1;
    }

    /// <summary>
    /// Turns Open rows into Interrupted across all scopes, one session id at a time, and returns
    /// the number of rows changed. That number can exceed the number of sessions when one id is
    /// open under several scopes.
    /// </summary>
    public async Task<int> InterruptOpenCapturesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // DISTINCT because the lock is per session id, not per scope row.
        var ids = await connection.QueryAsync<string>("SELECT DISTINCT SessionId FROM SessionOwnership WHERE CaptureState='Open';").ConfigureAwait(false);
        int count = 0;
        foreach (var id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var exclusive = TryAcquireMaintenance(Guid.Parse(id)); // another live instance's capture: leave it alone
            if (exclusive is null) continue;
            // The exclusive lease is still held while this update runs and is released when the
            // loop iteration ends.
            count += await connection.ExecuteAsync(
                "UPDATE SessionOwnership SET CaptureState='Interrupted' WHERE SessionId=@Id AND CaptureState='Open';",
                new { Id = id }).ConfigureAwait(false);
        }
        // Counts rows, not sessions.
        return count;
    }

    /// <summary>
    /// Returns the row whatever its capture state, Deleted included; null means this scope has no
    /// row.
    /// </summary>
    public async Task<SessionOwnershipRecord?> GetOwnershipAsync(SessionOwnerScope scope, Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var row = await connection.QuerySingleOrDefaultAsync<OwnershipRow>("SELECT " + OwnershipColumns + " FROM SessionOwnership WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;", Key(scope, sessionId)).ConfigureAwait(false);
        return row is null ? null : ToRecord(row);
    }

    /// <summary>
    /// Covers every scope and every capture state, so callers can see whether a session id is
    /// shared.
    /// </summary>
    public async Task<IReadOnlyList<SessionOwnershipRecord>> FindOwnersAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<OwnershipRow>("SELECT " + OwnershipColumns + " FROM SessionOwnership WHERE SessionId=@Session;", new { Session = Id(sessionId) }).ConfigureAwait(false);
        return rows.Select(ToRecord).ToList();
    }

    /// <summary>
    /// Keeps Discarded and Interrupted rows; SQLite sorts NULL close times first, so open and
    /// undated rows lead the list.
    /// </summary>
    public async Task<IReadOnlyList<SessionOwnershipRecord>> ListOwnershipAsync(SessionOwnerScope scope, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<OwnershipRow>("SELECT " + OwnershipColumns + " FROM SessionOwnership WHERE ServiceOrigin=@Origin AND AccountId=@Account AND CaptureState<>'Deleted' ORDER BY ClosedAtUtc, SessionId;", new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId) }).ConfigureAwait(false);
        return rows.Select(ToRecord).ToList();
    }

    // --- confirmed diary-page evidence ---
    public async Task RecordDiaryPageEvidenceAsync(SessionOwnerScope scope, IReadOnlyList<Guid> ids, CancellationToken cancellationToken = default)
        => await BindExistingDiaryRowsAsync(scope, ids, null, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Single-session form that also carries the remote close time and token fingerprint; the
    /// diary-page form passes null for both, so it never fills a close time.
    /// </summary>
    public async Task RecordRemoteEvidenceAsync(SessionOwnerScope scope, Guid sessionId, DateTimeOffset? remoteClosedAtUtc, string? tokenFingerprint, CancellationToken cancellationToken = default)
        => await BindExistingDiaryRowsAsync(scope, new[] { sessionId }, remoteClosedAtUtc, tokenFingerprint, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Binds sessions known to the local Sessions table to this account, in one transaction. Per
    /// chunk, the first statement moves finished no-login rows into the account as UploadAdopted
    /// when no other real account claims the id. The second adds a RemoteEvidence Historical row
    /// when no other scope has a non-evidence claim and no receipt exists under any scope. The
    /// third fills a missing close time on this scope's RemoteEvidence rows.
    /// </summary>
    private async Task BindExistingDiaryRowsAsync(SessionOwnerScope scope, IReadOnlyList<Guid> ids, DateTimeOffset? validatedEnd, string? fingerprint, CancellationToken cancellationToken)
    {
        // Guards against binding evidence into the no-login space, which the first statement
        // treats as the source of adoption.
        if (scope.IsNoLogin) throw new ArgumentException("A confirmed diary page needs an authenticated scope.", nameof(scope));
        if (ids.Count == 0) return;
        await using var db = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await BeginAsync(db).ConfigureAwait(false);
        try
        {
            // Without a Sessions table nothing can be matched, so no statement runs and the empty
            // transaction still commits. Empty and duplicate ids are dropped first, and Dapper
            // expands IN @Ids into one parameter per element, so chunks of 128 keep each
            // statement's parameter count bounded; 300 ids give chunks of 128, 128 and 44.
            if (await db.ExecuteScalarAsync<bool>("SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='Sessions');").ConfigureAwait(false))
                foreach (var chunk in ids.Where(id => id != Guid.Empty).Distinct().Select(Id).Chunk(128))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Statement order matters: adoption runs first, so an adopted row already
                    // holds the primary key and the following INSERT OR IGNORE leaves it alone.
                    // COLLATE NOCASE and lower() line up Sessions ids with the lower-case form
                    // written by Id.
                    await db.ExecuteAsync("""
                        UPDATE SessionOwnership SET ServiceOrigin=@Origin,AccountId=@Account,Provenance='UploadAdopted',TokenFingerprint=@Fp
                        WHERE ServiceOrigin=@NoOrigin AND AccountId=@Empty AND CaptureState IN ('Closed','Historical','Interrupted') AND SessionId IN @Ids
                        AND EXISTS(SELECT 1 FROM Sessions s WHERE s.SessionId=SessionOwnership.SessionId COLLATE NOCASE)
                        AND NOT EXISTS(SELECT 1 FROM SessionOwnership other WHERE other.SessionId=SessionOwnership.SessionId AND other.ServiceOrigin<>@NoOrigin);
                        INSERT OR IGNORE INTO SessionOwnership(ServiceOrigin,AccountId,SessionId,Provenance,CaptureState,ClosedAtUtc,TokenFingerprint,RegisteredAtUtc)
                        SELECT @Origin,@Account,lower(s.SessionId),'RemoteEvidence','Historical',@Closed,@Fp,@Now FROM Sessions s
                        WHERE s.SessionId COLLATE NOCASE IN @Ids
                        AND NOT EXISTS(SELECT 1 FROM SessionOwnership other WHERE other.SessionId=s.SessionId COLLATE NOCASE
                            AND (other.AccountId<>@Account OR other.ServiceOrigin<>@Origin) AND other.Provenance<>'RemoteEvidence')
                        AND NOT EXISTS(SELECT 1 FROM RemoteDeletionReceipts r WHERE r.SessionId=s.SessionId COLLATE NOCASE);
                        UPDATE SessionOwnership SET ClosedAtUtc=@Closed WHERE @Closed IS NOT NULL AND ServiceOrigin=@Origin AND AccountId=@Account
                        AND SessionId IN @Ids AND ClosedAtUtc IS NULL AND CaptureState='Historical' AND Provenance='RemoteEvidence';
                        """, new { Ids = chunk, Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), NoOrigin = "local:no-login", Empty = Id(Guid.Empty), Closed = Utc(validatedEnd), Fp = fingerprint, Now = Utc(DateTimeOffset.UtcNow) }).ConfigureAwait(false);
                }
            // All chunks commit together; a failure or cancellation in any chunk rolls back every
            // earlier chunk.
            await CommitAsync(db).ConfigureAwait(false);
        }
        catch { await RollbackQuietlyAsync(db).ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Static so it can run on a caller's connection. A database missing either table is never
    /// barred. Otherwise a session is barred once a same-scope operation owned through a matching
    /// ownership row has reached remote_confirmed or later, and no other scope holds an ownership
    /// row for the id; a shared id therefore never bars writes.
    /// </summary>
    public static async Task<bool> IsWriteBarredAsync(SqliteConnection connection, Guid sessionId)
    {
        // Fewer than two matching names means at least one table is absent.
        if (await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('SessionDeletionOperations','SessionOwnership');").ConfigureAwait(false) < 2)
            return false;
        // EXISTS yields 0 or 1, so comparing with 1 turns it into a bool.
        return await connection.ExecuteScalarAsync<long>("""
            SELECT EXISTS(SELECT 1 FROM SessionDeletionOperations o
                JOIN SessionOwnership w USING (SessionId,ServiceOrigin,AccountId)
                WHERE o.SessionId=@Session AND o.Phase IN ('remote_confirmed','purging','complete')
                AND NOT EXISTS(SELECT 1 FROM SessionOwnership other WHERE other.SessionId=o.SessionId
                    AND (other.ServiceOrigin<>o.ServiceOrigin OR other.AccountId<>o.AccountId)));
            """, new { Session = Id(sessionId) }).ConfigureAwait(false) == 1;
    }

    public async Task<bool> IsSessionWriteBarredAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await IsWriteBarredAsync(connection, sessionId).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports how uploads should treat a session for this scope, in order of precedence:
    /// suppressed for good, upload suppressed, deletion requested, or clear.
    /// </summary>
    public async Task<SessionBarrier> GetBarrierAsync(SessionOwnerScope scope, Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var receipt = await ReadReceiptAsync(connection, scope, sessionId).ConfigureAwait(false);
        var operation = await ReadOperationAsync(connection, scope, sessionId).ConfigureAwait(false);
        // Any receipt, even one without a local operation, or an operation past the remote step
        // suppresses the session fully.
        if (receipt is not null || operation?.Phase is DeletionPhase.RemoteConfirmed or DeletionPhase.Purging or DeletionPhase.Complete)
            return new(SessionBarrierKind.Suppressed, operation, receipt);
        // Checked only after the stronger barrier, so an explicit upload suppression never hides a
        // confirmed deletion.
        if (await connection.ExecuteScalarAsync<bool>(
            "SELECT EXISTS(SELECT 1 FROM SessionUploadSuppressions WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session);",
            Key(scope, sessionId)).ConfigureAwait(false))
            return new(SessionBarrierKind.UploadSuppressed, operation, null);
        // A remaining operation is at intent or remote_in_flight, which reads as a pending
        // deletion request.
        return operation is null ? SessionBarrier.Clear : new(SessionBarrierKind.DeletionRequested, operation, null);
    }

    /// <summary>
    /// Adds a per-scope upload suppression; repeating it is a no-op because of INSERT OR IGNORE on
    /// the primary key.
    /// </summary>
    public async Task RecordUploadSuppressedAsync(SessionOwnerScope scope, string? tokenFingerprint, Guid sessionId, CancellationToken cancellationToken = default)
    {
        if (scope.IsNoLogin || sessionId == Guid.Empty)
            throw new ArgumentException("An authenticated scope and session ID are required.");
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(
            "INSERT OR IGNORE INTO SessionUploadSuppressions(ServiceOrigin,AccountId,SessionId) VALUES(@Origin,@Account,@Session);",
            Key(scope, sessionId)).ConfigureAwait(false);
    }

    /// <summary>
    /// Produces exactly the strings allowed by the Phase CHECK constraint; ParsePhase is its
    /// inverse, and both must change with the schema.
    /// </summary>
    internal static string PhaseText(DeletionPhase phase) => phase switch
    {
        DeletionPhase.Intent => "intent",
        DeletionPhase.RemoteInFlight => "remote_in_flight",
        DeletionPhase.RemoteConfirmed => "remote_confirmed",
        DeletionPhase.Purging => "purging",
        DeletionPhase.Complete => "complete",
        _ => throw new ArgumentOutOfRangeException(nameof(phase))
    };

    /// <summary>
    /// Unknown stored text throws instead of guessing a phase.
    /// </summary>
    private static DeletionPhase ParsePhase(string text) => text switch
    {
        "intent" => DeletionPhase.Intent,
        "remote_in_flight" => DeletionPhase.RemoteInFlight,
        "remote_confirmed" => DeletionPhase.RemoteConfirmed,
        "purging" => DeletionPhase.Purging,
        "complete" => DeletionPhase.Complete,
        _ => throw new InvalidOperationException($"Unknown deletion phase '{text}'.")
    };

    /// <summary>
    /// Same empty-account rule as ToRecord, for operation and receipt rows.
    /// </summary>
    private static SessionOwnerScope ScopeOf(string origin, string account)
        => Guid.Parse(account) == Guid.Empty ? SessionOwnerScope.NoLogin : SessionOwnerScope.Create(Guid.Parse(account), origin);

    /// <summary>
    /// Reason is parsed ignoring case, missing or unreadable created and updated times become
    /// MinValue, Attempts is narrowed from SQLite's 64-bit integer, and the two 0/1 columns become
    /// bools.
    /// </summary>
    private static SessionDeletionOperation ToOperation(OperationRow row) => new(
        ScopeOf(row.ServiceOrigin, row.AccountId), Guid.Parse(row.SessionId), Guid.Parse(row.OperationId),
        Enum.Parse<DeletionReason>(row.Reason, true), row.RemoteRequired != 0, ParsePhase(row.Phase), row.WaitReason,
        ParseUtcOrNull(row.CutoffUtc), row.BatchId is null ? null : Guid.Parse(row.BatchId), row.EntryId is null ? null : Guid.Parse(row.EntryId),
        ParseUtcOrNull(row.ExpectedClosedAtUtc), (int)row.Attempts, row.LastResult, row.LastError, ParseUtcOrNull(row.NextAttemptUtc),
        ParseUtcOrNull(row.CreatedAtUtc) ?? DateTimeOffset.MinValue, ParseUtcOrNull(row.UpdatedAtUtc) ?? DateTimeOffset.MinValue, row.TokenFingerprint,
        row.RemoteSequence, row.ContentDigest, row.ReserveUnuploaded != 0);

    /// <summary>
    /// Takes the caller's connection so the read joins any transaction already open on it.
    /// </summary>
    internal static async Task<SessionDeletionOperation?> ReadOperationAsync(SqliteConnection connection, SessionOwnerScope scope, Guid sessionId)
    {
        var row = await connection.QuerySingleOrDefaultAsync<OperationRow>(
            "SELECT " + OperationColumns + " FROM SessionDeletionOperations WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;",
            Key(scope, sessionId)).ConfigureAwait(false);
        return row is null ? null : ToOperation(row);
    }

    private static RemoteDeletionReceipt ToReceipt(ReceiptRow row) => new(
        ScopeOf(row.ServiceOrigin, row.AccountId), Guid.Parse(row.SessionId), row.Sequence,
        row.OperationId is null ? null : Guid.Parse(row.OperationId), row.Source,
        ParseUtcOrNull(row.RecordedAtUtc) ?? DateTimeOffset.MinValue);

    internal static async Task<RemoteDeletionReceipt?> ReadReceiptAsync(SqliteConnection connection, SessionOwnerScope scope, Guid sessionId)
    {
        var row = await connection.QuerySingleOrDefaultAsync<ReceiptRow>("SELECT ServiceOrigin, AccountId, SessionId, Sequence, OperationId, Source, RecordedAtUtc FROM RemoteDeletionReceipts WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;", Key(scope, sessionId)).ConfigureAwait(false);
        return row is null ? null : ToReceipt(row);
    }

    /// <summary>
    /// SHA-256 over the request's content fields joined by "|", returned as 64 lower-case hex
    /// characters. Nulls print as empty and times go through Utc, so two requests for the same
    /// instants give the same digest. Scope, session, operation id and fingerprint are not part of
    /// it; it only tells whether a reused OperationId carries different content.
    /// </summary>
    private static string Digest(SessionDeletionRequest r)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{r.Reason}|{r.RemoteRequired}|{Utc(r.CutoffUtc)}|{r.BatchId}|{r.EntryId}|{Utc(r.ExpectedClosedAtUtc)}"))).ToLowerInvariant();

    /// <summary>
    /// IMMEDIATE takes the write lock at the start, so a read-then-write sequence cannot fail later
    /// trying to upgrade a read lock; other writers wait up to the busy timeout.
    /// </summary>
    private static async Task BeginAsync(SqliteConnection connection)
        => await connection.ExecuteAsync("BEGIN IMMEDIATE;").ConfigureAwait(false);
    private static async Task CommitAsync(SqliteConnection connection)
        => await connection.ExecuteAsync("COMMIT;").ConfigureAwait(false);
    /// <summary>
    /// Errors from ROLLBACK are swallowed so the exception that caused the rollback is the one
    /// rethrown.
    /// </summary>
    private static async Task RollbackQuietlyAsync(SqliteConnection connection)
    { try { await connection.ExecuteAsync("ROLLBACK;").ConfigureAwait(false); } catch { } }

    /// <summary>
    /// Plain read without a transaction; null when the scope has no operation for the session.
    /// </summary>
    public async Task<SessionDeletionOperation?> GetOperationAsync(SessionOwnerScope scope, Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await ReadOperationAsync(connection, scope, sessionId).ConfigureAwait(false);
    }

    /// <summary>
    /// The limit is clamped to 1 through 5000, so zero or negative values still return one row;
    /// complete operations are left out unless requested.
    /// </summary>
    public async Task<IReadOnlyList<SessionDeletionOperation>> ListOperationsAsync(SessionOwnerScope scope, bool includeComplete = false, int limit = 500, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<OperationRow>($"""
            SELECT {OperationColumns} FROM SessionDeletionOperations
            WHERE ServiceOrigin=@Origin AND AccountId=@Account AND (@All=1 OR Phase<>'complete') ORDER BY CreatedAtUtc, SessionId LIMIT @Limit;
            """, new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), All = includeComplete ? 1 : 0, Limit = Math.Clamp(limit, 1, 5000) }).ConfigureAwait(false);
        return rows.Select(ToOperation).ToList();
    }

    /// <summary>
    /// Lists remote work that can run now: remote-required operations at intent or
    /// remote_in_flight, not waiting on reauthentication or a conflict, whose retry time is unset
    /// or reached, and whose session has no Open capture under any scope. The limit is clamped to 1
    /// through 500.
    /// </summary>
    public async Task<IReadOnlyList<SessionDeletionOperation>> ListDueRemoteWorkAsync(SessionOwnerScope scope, DateTimeOffset nowUtc, int limit = 50, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // NextAttemptUtc<=@Now compares text, which matches time order because Utc always writes
        // the same fixed-width UTC form.
        var rows = await connection.QueryAsync<OperationRow>($"""
            SELECT {OperationColumns} FROM SessionDeletionOperations
            WHERE ServiceOrigin=@Origin AND AccountId=@Account AND RemoteRequired=1 AND Phase IN ('intent','remote_in_flight')
              AND (WaitReason IS NULL OR WaitReason NOT IN ('reauthentication-required','operation-conflict'))
              AND (NextAttemptUtc IS NULL OR NextAttemptUtc<=@Now)
              AND NOT EXISTS(SELECT 1 FROM SessionOwnership w WHERE w.SessionId=SessionDeletionOperations.SessionId AND w.CaptureState='Open')
            ORDER BY CreatedAtUtc, SessionId LIMIT @Limit;
            """, new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Now = Utc(nowUtc), Limit = Math.Clamp(limit, 1, 500) }).ConfigureAwait(false);
        return rows.Select(ToOperation).ToList();
    }

    /// <summary>
    /// Spans all scopes; ordering by UpdatedAtUtc serves the longest-untouched purge first.
    /// </summary>
    public async Task<IReadOnlyList<SessionDeletionOperation>> ListPurgeWorkAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<OperationRow>($"""
            SELECT {OperationColumns} FROM SessionDeletionOperations WHERE Phase IN ('remote_confirmed','purging') ORDER BY UpdatedAtUtc, SessionId LIMIT @Limit;
            """, new { Limit = Math.Clamp(limit, 1, 500) }).ConfigureAwait(false);
        return rows.Select(ToOperation).ToList();
    }

    public async Task<RemoteDeletionReceipt?> GetReceiptAsync(SessionOwnerScope scope, Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await ReadReceiptAsync(connection, scope, sessionId).ConfigureAwait(false);
    }

    /// <summary>
    /// Single-request form; the result is the only element returned for a one-item list.
    /// </summary>
    public async Task<SessionDeletionRequestResult> RequestDeletionAsync(SessionDeletionRequest request, DateTimeOffset? nowUtc = null, CancellationToken cancellationToken = default)
        => (await RequestDeletionsAsync([request], nowUtc, cancellationToken).ConfigureAwait(false))[0];

    /// <summary>
    /// Creates deletion operations for a batch in one transaction, returning one result per request
    /// in input order. Rejections are results, not exceptions, so they do not stop the others; an
    /// exception rolls back the whole batch.
    /// </summary>
    public async Task<IReadOnlyList<SessionDeletionRequestResult>> RequestDeletionsAsync(IReadOnlyList<SessionDeletionRequest> requests, DateTimeOffset? nowUtc = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await BeginAsync(connection).ConfigureAwait(false);
        try
        {
            var results = new List<SessionDeletionRequestResult>(requests.Count);
            // Each request sees the rows written by earlier requests in the same batch, so a
            // second request for the same scope and session returns Existing.
            foreach (var request in requests)
                results.Add(await CreateOperationCoreAsync(connection, request, now).ConfigureAwait(false));
            await CommitAsync(connection).ConfigureAwait(false);
            return results;
        }
        catch { await RollbackQuietlyAsync(connection).ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Validates one request and inserts its operation on the caller's open transaction. The order
    /// is: identity, scope against RemoteRequired, existing operation, ownership, then the
    /// automatic-cleanup checks.
    /// </summary>
    private static async Task<SessionDeletionRequestResult> CreateOperationCoreAsync(SqliteConnection connection, SessionDeletionRequest r, DateTimeOffset now)
    {
        // An empty session or operation id is rejected before anything is read.
        if (r.SessionId == Guid.Empty || r.OperationId == Guid.Empty)
            return new(DeletionRequestOutcome.Rejected, null, "invalid-identity");
        // No-login sessions have no service to delete from, and account sessions must go through
        // the remote step; only these two pairings pass.
        if (r.Scope.IsNoLogin && r.RemoteRequired)
            return new(DeletionRequestOutcome.Rejected, null, "no-login-space-has-no-service");
        if (!r.Scope.IsNoLogin && !r.RemoteRequired)
            return new(DeletionRequestOutcome.Rejected, null, "account-session-needs-remote-receipt");

        // Computed before the existing-row check, which needs it for conflict detection.
        var digest = Digest(r);
        var existing = await ReadOperationAsync(connection, r.Scope, r.SessionId).ConfigureAwait(false);
        // A scope holds at most one operation per session. A different OperationId returns
        // Existing, and the same OperationId with a different digest is a Conflict; resending an
        // identical request returns Existing.
        if (existing is not null)
            return existing.OperationId == r.OperationId && existing.ContentDigest != digest
                ? new(DeletionRequestOutcome.Conflict, existing, "operation-id-reused-with-other-content")
                : new(DeletionRequestOutcome.Existing, existing, null);

        // Ownership is read in the request's scope only.
        var ownership = await connection.QuerySingleOrDefaultAsync<OwnershipRow>("SELECT " + OwnershipColumns + " FROM SessionOwnership WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;", Key(r.Scope, r.SessionId)).ConfigureAwait(false);
        var owner = ownership is null ? null : ToRecord(ownership);
        // An account-scope request may proceed with no ownership row, but the no-login space can
        // only delete what it has recorded.
        if (r.Scope.IsNoLogin && owner is null)
            return new(DeletionRequestOutcome.Rejected, null, "not-owned");
        if (owner is not null && owner.State == SessionCaptureState.Deleted)
            return new(DeletionRequestOutcome.Rejected, null, "already-deleted");

        // The eligibility inputs are evaluated when the intent is recorded,
        // never at execution time.
        if (r.Reason == DeletionReason.AutoCleanup)
        {
            // Automatic cleanup needs the notice fields; without a batch or expected close time
            // the request is rejected.
            if (r.BatchId is null || r.ExpectedClosedAtUtc is null)
                return new(DeletionRequestOutcome.Rejected, null, "missing-notice");
            // A missing ownership row passes this check, because the null-conditional pattern
            // tests are false for null.
            if (owner?.State is SessionCaptureState.Open or SessionCaptureState.Interrupted or SessionCaptureState.Discarded || owner?.ClosedDateCorrupt == true)
                return new(DeletionRequestOutcome.Rejected, null, "invalid-closed-date");
            // Compares at millisecond precision, so sub-millisecond differences between the stored
            // close and the noticed one do not count as a change.
            if (owner?.ClosedAtUtc is { } frozenClose
                && frozenClose.ToUnixTimeMilliseconds() != r.ExpectedClosedAtUtc.Value.ToUnixTimeMilliseconds())
                return new(DeletionRequestOutcome.Rejected, null, "closed-at-changed");
            // The expected close must be strictly before the cutoff; equal times or a missing
            // cutoff are rejected.
            if (r.CutoffUtc is not { } cutoff || !(r.ExpectedClosedAtUtc.Value < cutoff))
                return new(DeletionRequestOutcome.Rejected, null, "not-older-than-cutoff");
        }

        // A request without the remote step starts at remote_confirmed and so goes straight to
        // purge work.
        var initialPhase = r.RemoteRequired ? DeletionPhase.Intent : DeletionPhase.RemoteConfirmed;
        // Only a request that is not automatic can reach here with an Open owner, and it is
        // recorded as waiting for the capture to close.
        var waitReason = owner?.State == SessionCaptureState.Open ? WaitCaptureOpen : null;
        // A plain INSERT is used because the existing-row check ran in this same write
        // transaction. ReserveUnuploaded is 1 for automatic cleanup or for sessions owned through
        // a capture or an adopted upload, the same rule as the schema upgrade.
        await connection.ExecuteAsync("""
            INSERT INTO SessionDeletionOperations(ServiceOrigin, AccountId, SessionId, OperationId, Reason, RemoteRequired, Phase, WaitReason, CutoffUtc, BatchId, EntryId,
                ExpectedClosedAtUtc, Attempts, LastResult, CreatedAtUtc, UpdatedAtUtc, TokenFingerprint, ContentDigest, ReserveUnuploaded)
            VALUES(@Origin, @Account, @Session, @Op, @Reason, @Remote, @Phase, @Wait, @Cutoff, @Batch, @Entry, @Expected, 0, 'intent-recorded', @Now, @Now, @Fp, @Digest,@Reserve);
            """,
            new
            {
                Origin = r.Scope.ServiceOrigin,
                Account = Id(r.Scope.AccountId),
                Session = Id(r.SessionId),
                Op = Id(r.OperationId),
                Reason = r.Reason.ToString(),
                Remote = r.RemoteRequired ? 1 : 0,
                Phase = PhaseText(initialPhase),
                Wait = waitReason,
                Cutoff = Utc(r.CutoffUtc),
                Batch = r.BatchId is { } batch ? Id(batch) : null,
                Entry = r.EntryId is { } entry ? Id(entry) : null,
                Expected = Utc(r.ExpectedClosedAtUtc),
                Now = Utc(now),
                Fp = r.TokenFingerprint,
                Digest = digest,
                Reserve = ((r.Reason == DeletionReason.AutoCleanup || owner?.Provenance is SessionProvenance.Capture or SessionProvenance.UploadAdopted) ? 1 : 0)
            }).ConfigureAwait(false);
        // Read back so the caller gets the stored form, including the parsed timestamps.
        var operation = await ReadOperationAsync(connection, r.Scope, r.SessionId).ConfigureAwait(false);
        return new(DeletionRequestOutcome.Created, operation, null);
    }

    /// <summary>
    /// Deletes this scope's operation only if it is automatic, still at intent or remote_in_flight,
    /// carries the given OperationId, and has no receipt in this scope. Returns whether it was
    /// deleted; the transaction commits in both cases.
    /// </summary>
    public async Task<bool> AbandonUnclaimedAutomaticAsync(
        SessionOwnerScope scope,
        Guid sessionId,
        Guid operationId,
        CancellationToken cancellationToken = default)
    {
        // An automatic intent that has no remote receipt yet is discarded so
        // the caller can enumerate fresh; the session itself is not deleted.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await BeginAsync(connection).ConfigureAwait(false);
        try
        {
            // Read inside the write transaction, so the checks and the delete see the same state.
            var op = await ReadOperationAsync(connection, scope, sessionId).ConfigureAwait(false);
            // The receipt read is evaluated only when the earlier conditions hold, because &&
            // stops at the first false.
            bool eligible = op is not null && op.Reason == DeletionReason.AutoCleanup
                && op.Phase is DeletionPhase.Intent or DeletionPhase.RemoteInFlight
                && op.OperationId == operationId
                && (await ReadReceiptAsync(connection, scope, sessionId).ConfigureAwait(false)) is null;
            if (eligible)
                await connection.ExecuteAsync(
                    "DELETE FROM SessionDeletionOperations WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;",
                    Key(scope, sessionId)).ConfigureAwait(false);
            await CommitAsync(connection).ConfigureAwait(false);
            return eligible;
        }
        catch { await RollbackQuietlyAsync(connection).ConfigureAwait(false); throw; }
    }

    public sealed record BeginRemoteResult(bool Started, SessionDeletionOperation? Operation, string? Reason);

    /// <summary>
    /// Claims one remote attempt for an operation. Each refusal commits the read-only transaction
    /// and returns a reason; success moves the phase to remote_in_flight, adds one to Attempts and
    /// clears WaitReason. NextAttemptUtc is left as it was.
    /// </summary>
    public async Task<BeginRemoteResult> TryBeginRemoteAsync(SessionOwnerScope scope, Guid sessionId, Guid operationId, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await BeginAsync(connection).ConfigureAwait(false);
        try
        {
            var operation = await ReadOperationAsync(connection, scope, sessionId).ConfigureAwait(false);
            // A mismatched OperationId means a newer or different operation owns the session now.
            if (operation is null || operation.OperationId != operationId)
            {
                await CommitAsync(connection).ConfigureAwait(false);
                return new(false, operation, "unknown-operation");
            }
            // Operations past the remote step, or ones that never needed it, cannot start an
            // attempt.
            if (!operation.RemoteRequired || operation.Phase is not (DeletionPhase.Intent or DeletionPhase.RemoteInFlight))
            {
                await CommitAsync(connection).ConfigureAwait(false);
                return new(false, operation, "not-in-remote-phase");
            }
            // Not eligible: do NOT reset attempts/wait-reason, so a persistent
            // reauthentication-required / operation-conflict condition keeps its
            // own visible reason.
            if (operation.WaitReason is SessionLifecycleStore.WaitReauthentication or SessionLifecycleStore.WaitOperationConflict)
            {
                await CommitAsync(connection).ConfigureAwait(false);
                return new(false, operation, operation.WaitReason);
            }
            // A retry time exactly equal to nowUtc counts as due.
            if (operation.NextAttemptUtc is { } next && next > nowUtc)
            {
                await CommitAsync(connection).ConfigureAwait(false);
                return new(false, operation, "retry-not-due");
            }
            // An Open capture under any scope holds the session; this records capture-open as the
            // wait reason without counting an attempt.
            var openCaptures = await connection.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM SessionOwnership WHERE SessionId=@Session AND CaptureState='Open';",
                new { Session = Id(sessionId) }).ConfigureAwait(false);
            if (openCaptures > 0)
            {
                await connection.ExecuteAsync(
                    "UPDATE SessionDeletionOperations SET WaitReason=@Wait, UpdatedAtUtc=@Now WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;",
                    new { Wait = WaitCaptureOpen, Now = Utc(nowUtc), Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId) }).ConfigureAwait(false);
                await CommitAsync(connection).ConfigureAwait(false);
                return new(false, operation, WaitCaptureOpen);
            }
            // The incremented Attempts value is what RecordRemoteOutcomeAsync later feeds into
            // Backoff.
            await connection.ExecuteAsync("""
                UPDATE SessionDeletionOperations SET Phase='remote_in_flight', Attempts=Attempts+1, WaitReason=NULL, LastResult='attempt', UpdatedAtUtc=@Now
                WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;
                """, new { Now = Utc(nowUtc), Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId) }).ConfigureAwait(false);
            // Re-read inside the transaction, so the returned operation already shows the new
            // phase and count.
            var started = await ReadOperationAsync(connection, scope, sessionId).ConfigureAwait(false);
            await CommitAsync(connection).ConfigureAwait(false);
            return new(true, started!, null);
        }
        catch
        {
            await RollbackQuietlyAsync(connection).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Records the result of a remote attempt. Returns false, writing nothing, when a Completed
    /// outcome lacks a positive sequence or when the operation is missing, has another OperationId
    /// or has already left the remote phases; true means the row was updated.
    /// </summary>
    public async Task<bool> RecordRemoteOutcomeAsync(SessionOwnerScope scope, Guid sessionId, Guid operationId, RemoteOutcome outcome, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Checked before opening a connection; a null or zero sequence cannot become a receipt.
        if (outcome.Kind == RemoteOutcomeKind.Completed && (outcome.Sequence ?? 0) <= 0) return false;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await BeginAsync(connection).ConfigureAwait(false);
        try
        {
            var operation = await ReadOperationAsync(connection, scope, sessionId).ConfigureAwait(false);
            if (operation is null || operation.OperationId != operationId || operation.Phase is not (DeletionPhase.Intent or DeletionPhase.RemoteInFlight))
            { await CommitAsync(connection).ConfigureAwait(false); return false; }
            // Every outcome except Completed keeps the operation in remote_in_flight.
            var phase = DeletionPhase.RemoteInFlight;
            // An empty string stands for no wait reason and is written as NULL below.
            var wait = "";
            string result;
            DateTimeOffset? next = null;
            switch (outcome.Kind)
            {
                case RemoteOutcomeKind.Completed:
                    phase = DeletionPhase.RemoteConfirmed;
                    result = "completed";
                    // The receipt is written first, so the confirm step and the barrier checks see
                    // it; the confirm moves the operation to remote_confirmed, and the update
                    // below then records "completed" as the last result.
                    await UpsertReceiptAsync(connection, scope, sessionId, outcome.Sequence ?? 0, operationId, "operation", nowUtc).ConfigureAwait(false);
                    await ConfirmLocalOperationFromReceiptAsync(connection, scope, operation.TokenFingerprint, sessionId, operationId, nowUtc).ConfigureAwait(false);
                    break;
                // Backoff uses the attempt count read here, already raised by TryBeginRemoteAsync;
                // after the first attempt Attempts is 1, giving a 10-second delay unless the
                // service supplied RetryAfter.
                case RemoteOutcomeKind.Pending: result = "pending"; next = nowUtc + (outcome.RetryAfter ?? Backoff(operation.Attempts)); break;
                case RemoteOutcomeKind.Transient: result = "transient"; next = nowUtc + (outcome.RetryAfter ?? Backoff(operation.Attempts)); break;
                case RemoteOutcomeKind.RateLimited: result = "rate-limited"; next = nowUtc + (outcome.RetryAfter ?? TimeSpan.FromSeconds(60)); break;
                case RemoteOutcomeKind.Unauthorized: result = "unauthorized"; wait = WaitReauthentication; break;
                case RemoteOutcomeKind.Unavailable: result = "unavailable"; wait = WaitCleanupUnavailable; next = nowUtc + TimeSpan.FromHours(1); break;
                case RemoteOutcomeKind.NotAcknowledged: result = "not-acknowledged"; next = nowUtc + Backoff(operation.Attempts); break;
                case RemoteOutcomeKind.Conflict: result = "conflict"; wait = WaitOperationConflict; break;
                default: throw new ArgumentOutOfRangeException(nameof(outcome));
            }
            // Keeps at most the first 300 characters of the error text.
            var boundedError = outcome.Error is null ? null : outcome.Error.Length <= 300 ? outcome.Error : outcome.Error[..300];
            // RemoteSequence is supplied only for Completed; COALESCE keeps any earlier value for
            // every other outcome.
            await connection.ExecuteAsync("""
                UPDATE SessionDeletionOperations SET Phase=@Phase, WaitReason=@Wait, LastResult=@Result, LastError=@Error, NextAttemptUtc=@Next, RemoteSequence=COALESCE(@Seq, RemoteSequence), UpdatedAtUtc=@Now
                WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;
                """, new { Phase = PhaseText(phase), Wait = wait.Length == 0 ? null : wait, Result = result, Error = boundedError, Next = Utc(next), Seq = outcome.Kind == RemoteOutcomeKind.Completed ? outcome.Sequence : null, Now = Utc(nowUtc), Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId) }).ConfigureAwait(false);
            await CommitAsync(connection).ConfigureAwait(false);
            return true;
        }
        catch { await RollbackQuietlyAsync(connection).ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Delay is 5·2^attempts seconds with attempts clamped to 0 through 10 and the result capped at
    /// 900. So 0 gives 5 s, 1 gives 10 s, 3 gives 40 s, 7 gives 640 s, and 8 or more gives 900 s.
    /// </summary>
    internal static TimeSpan Backoff(int attempts) => TimeSpan.FromSeconds(Math.Min(900, 5 * Math.Pow(2, Math.Clamp(attempts, 0, 10))));

    /// <summary>Clears the reauthentication-required reason so the due-work
    /// query picks the work up again. The attempt counter is kept; it drives
    /// the bounded backoff.</summary>
    public async Task<int> ResumeAfterReauthenticationAsync(SessionOwnerScope scope, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        // Also clears NextAttemptUtc, so the resumed work is due at once; only intent and
        // remote_in_flight rows change, and the return value is the number of rows updated.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteAsync("""
            UPDATE SessionDeletionOperations SET WaitReason=NULL, NextAttemptUtc=NULL, UpdatedAtUtc=@Now
            WHERE ServiceOrigin=@Origin AND AccountId=@Account AND WaitReason='reauthentication-required' AND Phase IN ('intent','remote_in_flight');
            """, new { Now = Utc(nowUtc), Origin = scope.ServiceOrigin, Account = Id(scope.AccountId) }).ConfigureAwait(false);
    }

    /// <summary>
    /// One receipt per scope and session. A repeat keeps the highest sequence seen and the first
    /// non-null operation id, while Source and RecordedAtUtc keep their first values.
    /// </summary>
    private static async Task UpsertReceiptAsync(SqliteConnection connection, SessionOwnerScope scope, Guid sessionId, long sequence, Guid? operationId, string source, DateTimeOffset now)
    {
        await connection.ExecuteAsync("""
            INSERT INTO RemoteDeletionReceipts(ServiceOrigin, AccountId, SessionId, Sequence, OperationId, Source, RecordedAtUtc) VALUES(@Origin, @Account, @Session, @Seq, @Op, @Source, @Now)
            ON CONFLICT(ServiceOrigin, AccountId, SessionId) DO UPDATE SET Sequence=MAX(Sequence, @Seq), OperationId=COALESCE(OperationId, @Op);
            """, new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId), Seq = sequence, Op = operationId is null ? null : Id(operationId.Value), Source = source, Now = Utc(now) }).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies a receipt to local state on the caller's transaction. If the session exists in a
    /// local Sessions table and nobody owns it yet, it is claimed as RemoteEvidence. An operation
    /// at intent or remote_in_flight advances to remote_confirmed, and later phases are untouched.
    /// With no operation but a live ownership row in this scope, an already-confirmed RemoteSync
    /// operation is written.
    /// </summary>
    private static async Task ConfirmLocalOperationFromReceiptAsync(SqliteConnection connection, SessionOwnerScope scope, string? fingerprint, Guid sessionId, Guid? operationId, DateTimeOffset now)
    {
        var key = Key(scope, sessionId);
        // The claim is skipped when any ownership row exists for the id, or when another scope has
        // a receipt or operation for it.
        if (await connection.ExecuteScalarAsync<bool>("SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='Sessions');").ConfigureAwait(false))
            await connection.ExecuteAsync("""
                INSERT OR IGNORE INTO SessionOwnership(ServiceOrigin,AccountId,SessionId,Provenance,CaptureState,TokenFingerprint,RegisteredAtUtc)
                SELECT @Origin,@Account,@Session,'RemoteEvidence','Historical',@Fp,@Now
                WHERE EXISTS(SELECT 1 FROM Sessions WHERE SessionId=@Session COLLATE NOCASE)
                AND NOT EXISTS(SELECT 1 FROM SessionOwnership WHERE SessionId=@Session)
                AND NOT EXISTS(SELECT 1 FROM RemoteDeletionReceipts WHERE SessionId=@Session AND (ServiceOrigin<>@Origin OR AccountId<>@Account))
                AND NOT EXISTS(SELECT 1 FROM SessionDeletionOperations WHERE SessionId=@Session AND (ServiceOrigin<>@Origin OR AccountId<>@Account));
                """, new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId), Fp = fingerprint, Now = Utc(now) }).ConfigureAwait(false);
        // Read after the possible claim so a new RemoteEvidence row counts as live ownership
        // below.
        var operation = await ReadOperationAsync(connection, scope, sessionId).ConfigureAwait(false);
        if (operation is not null)
        {
            // Clears the wait and retry time so the operation leaves the remote queue at once.
            if (operation.Phase is DeletionPhase.Intent or DeletionPhase.RemoteInFlight)
                await connection.ExecuteAsync("""
                    UPDATE SessionDeletionOperations SET Phase='remote_confirmed', WaitReason=NULL, NextAttemptUtc=NULL, LastResult='confirmed-by-receipt', UpdatedAtUtc=@Now
                    WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;
                    """, new { Now = Utc(now), Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId) }).ConfigureAwait(false);
            return;
        }
        // With no live ownership row in this scope there is nothing local to purge, so no
        // operation is created.
        if (await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM SessionOwnership WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session AND CaptureState<>'Deleted';",
            key).ConfigureAwait(false) == 0)
            return;
        // Sync and operation responses are unordered: a feed receipt may arrive
        // before this instance's intent, so synthesize the already-confirmed state.
        var synth = new SessionDeletionRequest(scope, sessionId, operationId ?? Guid.NewGuid(), DeletionReason.RemoteSync, true, null, null, null, null, fingerprint);
        // The synthesized operation uses the mark's operation id when present, or a fresh one; its
        // digest comes from the synthesized request, and ReserveUnuploaded takes the column
        // default of 0.
        await connection.ExecuteAsync("""
            INSERT INTO SessionDeletionOperations(ServiceOrigin, AccountId, SessionId, OperationId, Reason, RemoteRequired, Phase, Attempts, LastResult, CreatedAtUtc, UpdatedAtUtc, TokenFingerprint, ContentDigest)
            VALUES(@Origin, @Account, @Session, @Op, 'RemoteSync', 1, 'remote_confirmed', 0, 'confirmed-by-receipt', @Now, @Now, @Fp, @Digest);
            """, new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId), Op = Id(synth.OperationId), Now = Utc(now), Fp = fingerprint, Digest = Digest(synth) }).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a stored row the cursor is empty, with sequence 0 and a MinValue update time.
    /// </summary>
    public async Task<DeletionSyncCursor> GetSyncCursorAsync(SessionOwnerScope scope, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var row = await connection.QuerySingleOrDefaultAsync<CursorRow>("SELECT Cursor, LastSequence, UpdatedAtUtc FROM SessionDeletionSyncCursors WHERE ServiceOrigin=@Origin AND AccountId=@Account;", new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId) }).ConfigureAwait(false);
        return row is null ? new DeletionSyncCursor(scope, null, 0, DateTimeOffset.MinValue) : new DeletionSyncCursor(scope, row.Cursor, row.LastSequence, ParseUtcOrNull(row.UpdatedAtUtc) ?? DateTimeOffset.MinValue);
    }

    public sealed record DeletionSyncApplyResult(int ReceiptsRecorded, int LocalOperationsStarted);

    /// <summary>
    /// Applies one page of the remote deletion feed in a single transaction: a receipt and a local
    /// confirm per mark, then the cursor advance. Returns the number of marks with a real session
    /// id and how many marks created an operation or changed its phase.
    /// </summary>
    public async Task<DeletionSyncApplyResult> ApplyRemoteDeletionPageAsync(SessionOwnerScope scope, string tokenFingerprint, IReadOnlyList<RemoteDeletionMark> marks, string? nextCursor, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(marks);
        if (scope.IsNoLogin) throw new ArgumentException("The deletion feed belongs to an authenticated scope.", nameof(scope));
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await BeginAsync(connection).ConfigureAwait(false);
        try
        {
            int started = 0;
            foreach (var mark in marks)
            {
                // Marks with an empty session id are ignored and left out of the returned receipt
                // count.
                if (mark.SessionId == Guid.Empty) continue;
                await UpsertReceiptAsync(connection, scope, mark.SessionId, mark.Sequence, mark.OperationId, "sync", nowUtc).ConfigureAwait(false);
                // Comparing the operation before and after the confirm is what counts a mark as
                // having started local work.
                var before = await ReadOperationAsync(connection, scope, mark.SessionId).ConfigureAwait(false);
                await ConfirmLocalOperationFromReceiptAsync(connection, scope, tokenFingerprint, mark.SessionId, mark.OperationId, nowUtc).ConfigureAwait(false);
                var after = await ReadOperationAsync(connection, scope, mark.SessionId).ConfigureAwait(false);
                if (after is not null && (before is null || before.Phase != after.Phase)) started++;
            }
            // The page's highest sequence; an empty page gives 0.
            long advanced = marks.Count == 0 ? 0 : marks.Max(m => m.Sequence);
            // The cursor never moves backward: an existing row updates only when the page maximum
            // is at least LastSequence, and a null next cursor keeps the stored one. With
            // LastSequence 40, a page whose maximum is 37 changes nothing, while one reaching 45
            // stores 45 and the new cursor. A missing row is inserted whatever the value.
            await connection.ExecuteAsync("""
                INSERT INTO SessionDeletionSyncCursors(ServiceOrigin, AccountId, Cursor, LastSequence, UpdatedAtUtc) VALUES(@Origin, @Account, @Cursor, @Seq, @Now)
                ON CONFLICT(ServiceOrigin, AccountId) DO UPDATE SET Cursor=COALESCE(@Cursor, Cursor), LastSequence=@Seq, UpdatedAtUtc=@Now
                WHERE @Seq>=LastSequence;
                """, new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Cursor = nextCursor, Seq = advanced, Now = Utc(nowUtc) }).ConfigureAwait(false);
            await CommitAsync(connection).ConfigureAwait(false);
            return new(marks.Count(m => m.SessionId != Guid.Empty), started);
        }
        catch { await RollbackQuietlyAsync(connection).ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Opens its own connection and writes outside any transaction.
    /// </summary>
    internal async Task SetOperationStateAsync(SessionOwnerScope scope, Guid sessionId, DeletionPhase phase, string? waitReason, string? lastResult, string? lastError, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await SetOperationStateAsync(connection, scope, sessionId, phase, waitReason, lastResult, lastError, nowUtc).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites phase, wait reason and result fields with no check of the current phase; null
    /// arguments write NULL, and Attempts and NextAttemptUtc are untouched.
    /// </summary>
    internal static async Task SetOperationStateAsync(SqliteConnection connection, SessionOwnerScope scope, Guid sessionId, DeletionPhase phase, string? waitReason, string? lastResult, string? lastError, DateTimeOffset nowUtc)
        => await connection.ExecuteAsync("""
            UPDATE SessionDeletionOperations SET Phase=@Phase, WaitReason=@Wait, LastResult=@Result, LastError=@Error, UpdatedAtUtc=@Now
            WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;
            """, new { Phase = PhaseText(phase), Wait = waitReason, Result = lastResult, Error = lastError, Now = Utc(nowUtc), Origin = scope.ServiceOrigin, Account = Id(scope.AccountId), Session = Id(sessionId) }).ConfigureAwait(false);

    /// <summary>
    /// Removes one account's deletion bookkeeping in one transaction: steps, manifests, receipts,
    /// suppressions, the sync cursor and completed operations. Operations not yet complete and all
    /// SessionOwnership rows stay.
    /// </summary>
    public async Task DeleteScopeRecordsAsync(SessionOwnerScope scope, CancellationToken cancellationToken = default)
    {
        if (scope.IsNoLogin) throw new ArgumentException("The no-login space is not an account.", nameof(scope));
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await BeginAsync(connection).ConfigureAwait(false);
        try
        {
            var key = new { Origin = scope.ServiceOrigin, Account = Id(scope.AccountId) };
            // All six deletes share the Origin and Account parameters and commit or roll back
            // together.
            await connection.ExecuteAsync("""
                DELETE FROM SessionDeletionSteps WHERE ServiceOrigin=@Origin AND AccountId=@Account;
                DELETE FROM SessionDeletionManifests WHERE ServiceOrigin=@Origin AND AccountId=@Account;
                DELETE FROM SessionDeletionOperations WHERE ServiceOrigin=@Origin AND AccountId=@Account AND Phase='complete';
                DELETE FROM RemoteDeletionReceipts WHERE ServiceOrigin=@Origin AND AccountId=@Account;
                DELETE FROM SessionUploadSuppressions WHERE ServiceOrigin=@Origin AND AccountId=@Account;
                DELETE FROM SessionDeletionSyncCursors WHERE ServiceOrigin=@Origin AND AccountId=@Account;
            """, key).ConfigureAwait(false);
            await CommitAsync(connection).ConfigureAwait(false);
        }
        catch { await RollbackQuietlyAsync(connection).ConfigureAwait(false); throw; }
    }

    // --- OS file locks ---
    // A FileStream share lock cannot be stolen and does not survive a crashed
    // process. Lock-file errors that mean "another process holds it" say no;
    // any other error propagates instead of being mistaken for a busy session.

    public async Task<IDisposable?> TryAcquireReadAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Takes a shared lease, then refuses it when the session is write-barred. The lease is
        // disposed on refusal or on any exception from the check, so a null return never leaves a
        // handle open.
        cancellationToken.ThrowIfCancellationRequested();
        var lease = TryOpenLease(sessionId, exclusive: false);
        if (lease is null) return null;
        try
        {
            // The barrier check opens its own database connection while the file lease is held.
            if (!await IsSessionWriteBarredAsync(sessionId, cancellationToken).ConfigureAwait(false))
                return lease;
            lease.Dispose();
            return null;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// FileShare.None fails while any other handle is open on the lock file, shared or exclusive,
    /// so it succeeds only when nothing else holds the session.
    /// </summary>
    public IDisposable? TryAcquireMaintenance(Guid sessionId) => TryOpenLease(sessionId, exclusive: true);

    /// <summary>Capture writers wait for another process's release instead of
    /// failing.</summary>
    internal async Task<IDisposable?> AcquireProducerAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Polls every 50 ms until a shared lease opens; cancellation ends the wait by throwing
        // from Task.Delay, and a barred session returns null instead of retrying.
        while (true)
        {
            if (TryOpenLease(sessionId, exclusive: false) is { } lease)
            {
                try
                {
                    if (!await IsSessionWriteBarredAsync(sessionId, cancellationToken).ConfigureAwait(false))
                        return lease;
                    lease.Dispose();
                    return null;
                }
                catch { lease.Dispose(); throw; }
            }
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens the session's lock file under the session-locks directory; the open handle is the
    /// lease and closing it releases it. Shared leases allow other readers and block exclusive
    /// ones; an exclusive lease allows no other opens.
    /// </summary>
    private FileStream? TryOpenLease(Guid sessionId, bool exclusive)
    {
        // An empty id would give every session one shared lock file, so it is refused.
        if (sessionId == Guid.Empty) throw new ArgumentException("A session ID is required.", nameof(sessionId));
        var directory = Path.Combine(Root, "session-locks");
        // The "N" format gives 32 hex digits without hyphens, a valid file name.
        var path = Path.Combine(directory, sessionId.ToString("N") + ".lock");
        // Checked before the directory is created, so nothing is created along a path that goes
        // through a reparse point.
        if (SessionLocalPathGuard.HasReparsePointBelow(Root, path))
            throw new IOException("Invalid session lock path.");
        Directory.CreateDirectory(directory);
        try
        {
            // OpenOrCreate with read access creates an empty file on first use; the file is never
            // written, and only the sharing mode matters.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read,
                exclusive ? FileShare.None : FileShare.Read);
        }
        catch (IOException e) when ((e.HResult & 0xFFFF) is 32 or 33)
        {
            // Only the two error codes in the filter become a null result; every other IOException
            // propagates.
            return null; // another process holds it: say no
        }
    }

    /// <summary>
    /// Dapper fills these by column name; non-null strings start as "" to satisfy nullable
    /// annotations, and nullable properties match nullable columns.
    /// </summary>
    private sealed class OwnershipRow { public string ServiceOrigin { get; set; } = ""; public string AccountId { get; set; } = ""; public string SessionId { get; set; } = ""; public string? SimulatorId { get; set; } public string Provenance { get; set; } = ""; public string CaptureState { get; set; } = ""; public string? StartedAtUtc { get; set; } public string? ClosedAtUtc { get; set; } public string? TokenFingerprint { get; set; } }
    /// <summary>
    /// Integer columns map to long because SQLite returns 64-bit integers; ToOperation narrows
    /// Attempts and converts the 0/1 flags.
    /// </summary>
    private sealed class OperationRow { public string ServiceOrigin { get; set; } = ""; public string AccountId { get; set; } = ""; public string SessionId { get; set; } = ""; public string OperationId { get; set; } = ""; public string Reason { get; set; } = ""; public long RemoteRequired { get; set; } public string Phase { get; set; } = ""; public string? WaitReason { get; set; } public string? CutoffUtc { get; set; } public string? BatchId { get; set; } public string? EntryId { get; set; } public string? ExpectedClosedAtUtc { get; set; } public long Attempts { get; set; } public string? LastResult { get; set; } public string? LastError { get; set; } public string? NextAttemptUtc { get; set; } public string CreatedAtUtc { get; set; } = ""; public string UpdatedAtUtc { get; set; } = ""; public string? TokenFingerprint { get; set; } public long? RemoteSequence { get; set; } public string ContentDigest { get; set; } = ""; public long ReserveUnuploaded { get; set; } }
    /// <summary>
    /// OperationId is nullable because feed marks may arrive without one.
    /// </summary>
    private sealed class ReceiptRow { public string ServiceOrigin { get; set; } = ""; public string AccountId { get; set; } = ""; public string SessionId { get; set; } = ""; public long Sequence { get; set; } public string? OperationId { get; set; } public string Source { get; set; } = ""; public string RecordedAtUtc { get; set; } = ""; }
    /// <summary>
    /// Holds only the fields GetSyncCursorAsync selects; the scope comes from the caller.
    /// </summary>
    private sealed class CursorRow { public string? Cursor { get; set; } public long LastSequence { get; set; } public string UpdatedAtUtc { get; set; } = ""; }
}
