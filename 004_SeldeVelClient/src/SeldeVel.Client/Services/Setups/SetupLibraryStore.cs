/*
 * Keeps a local setup library in one SQLite file, with each version's snapshot and raw text stored
 * as a JSON payload file in a sibling directory. Every public method opens and disposes its own
 * connection. Multi-step writes run in one transaction, and files are written first, by temp file
 * and rename, so rows only name files that already exist. The same database also holds saved lap
 * copies, whose artifact file, row and queued delivery acknowledgement are committed together. It
 * also holds source-removal records and per-source epochs that only move forward. Received files
 * are checked against lowercase SHA-256 hex digests before and after they are published.
 */
using System.Text.Json;
using System.Globalization;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

/// <summary>
/// The local setup library: one SQLite database (<c>setups</c>, <c>versions</c>, <c>tags</c>) with each
/// version's snapshot and native text in a JSON payload file beside it, plus the saved laps, received
/// setups and source removals of the signed-in account.
/// </summary>
public sealed partial class SetupLibraryStore
{
    /// <summary>
    /// Default options are shared by payload files, prepared intents and saved-lap metadata.
    /// ReadPrepared compares a digest of re-serialized bytes, so changing these options changes
    /// those bytes and makes stored intents fail their digest check.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new();

    private readonly string _dbPath;
    private readonly string _payloadDir;

    /// <summary>
    /// Creating the payload directory also creates the parent setups directory that holds the
    /// database. Every statement uses IF NOT EXISTS, so constructing the store again leaves
    /// existing data alone. The saved-lap tables are created separately, on each call, by
    /// EnsureSavedLapSchemaAsync.
    /// </summary>
    public SetupLibraryStore()
    {
        var dir = Path.Combine(LocalAppSettings.DirectoryPath, "setups");
        _dbPath = Path.Combine(dir, "library.db");
        _payloadDir = Path.Combine(dir, "payloads");
        Directory.CreateDirectory(_payloadDir);
        using var conn = Open();
        conn.Execute("""
            CREATE TABLE IF NOT EXISTS setups (
                Id TEXT PRIMARY KEY, SimulatorId TEXT NOT NULL, CarId TEXT NOT NULL, TrackId TEXT NOT NULL,
                Name TEXT NOT NULL, OwnerId TEXT NOT NULL, OwnerDisplay TEXT NOT NULL,
                Lifecycle TEXT NOT NULL, TrashedAt TEXT NULL, ActiveVersionId TEXT NOT NULL,
                CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, SourcePathHint TEXT NULL);
            CREATE TABLE IF NOT EXISTS versions (
                Id TEXT PRIMARY KEY, SetupId TEXT NOT NULL, Sequence INTEGER NOT NULL, Name TEXT NOT NULL,
                Note TEXT NOT NULL, AuthorId TEXT NOT NULL, AuthorDisplay TEXT NOT NULL, CreatedAt TEXT NOT NULL,
                ContentHash TEXT NOT NULL, RestoredFromVersionId TEXT NULL, IsRestoration INTEGER NOT NULL,
                PayloadFile TEXT NOT NULL, UNIQUE(SetupId, Sequence));
            CREATE TABLE IF NOT EXISTS tags (VersionId TEXT NOT NULL, Label TEXT NOT NULL, PRIMARY KEY(VersionId, Label));
            CREATE TABLE IF NOT EXISTS SourceRemovals (
                AccountId TEXT NOT NULL, ServiceOrigin TEXT NOT NULL, RemovalOperationId TEXT NOT NULL PRIMARY KEY,
                Kind TEXT NOT NULL, SourceLocalId TEXT NOT NULL, SourceEpoch INTEGER NOT NULL, Action TEXT NOT NULL,
                State TEXT NOT NULL, AcknowledgedEpoch INTEGER NULL, FailureCode TEXT NULL);
            CREATE TABLE IF NOT EXISTS SourceEpochs (
                AccountId TEXT NOT NULL, ServiceOrigin TEXT NOT NULL, Kind TEXT NOT NULL, SourceLocalId TEXT NOT NULL,
                Epoch INTEGER NOT NULL, EverShared INTEGER NOT NULL,
                PRIMARY KEY(AccountId, ServiceOrigin, Kind, SourceLocalId));
            """);
    }

    /// <summary>
    /// Each call returns a new open connection that the caller must dispose. With the default mode,
    /// SQLite creates the database file if it is absent.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _dbPath }.ToString());
        conn.Open();
        return conn;
    }

    // ---------- Library ----------

    private const string SummarySelect = """
        SELECT s.*, v.Name AS ActiveVersionName, v.Note AS ActiveNote, v.AuthorDisplay AS ActiveAuthor
        FROM setups s LEFT JOIN versions v ON v.Id = s.ActiveVersionId
        """;

    /// <summary>
    /// The simulator and tag filters run in SQL. A null parameter is bound as DBNull, so "$sim IS
    /// NULL" disables that filter. A blank or whitespace tag becomes null, and a tag matches only
    /// labels on the setup's active version. Results are newest-updated first.
    /// </summary>
    public IReadOnlyList<SetupSummaryDto> ListActive(string? simulatorId, string? text, string? tag)
    {
        using var conn = Open();
        var all = QuerySummaries(conn, SummarySelect + """
             WHERE s.Lifecycle = 'Active' AND ($sim IS NULL OR s.SimulatorId = $sim COLLATE NOCASE)
               AND ($tag IS NULL OR EXISTS (SELECT 1 FROM tags t WHERE t.VersionId = s.ActiveVersionId AND t.Label = $tag COLLATE NOCASE))
             ORDER BY s.UpdatedAt DESC
            """, ("$sim", simulatorId), ("$tag", string.IsNullOrWhiteSpace(tag) ? null : tag.Trim()));
        // The text filter runs in memory as a case-insensitive substring match on the setup name
        // after trimming. For example, " gt3 " matches "Monza GT3 Race". A blank text returns the
        // SQL result unchanged.
        return string.IsNullOrWhiteSpace(text)
            ? all
            : all.Where(s => s.Name.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Stamp writes every time as fixed-width UTC round-trip text, so ordering the TrashedAt
    /// strings is the same as ordering by time.
    /// </summary>
    public IReadOnlyList<SetupSummaryDto> ListTrash()
    {
        using var conn = Open();
        return QuerySummaries(conn, SummarySelect + " WHERE s.Lifecycle = 'Trashed' ORDER BY s.TrashedAt DESC");
    }

    /// <summary>
    /// Returns the setup in either lifecycle, or null when no row has this id.
    /// </summary>
    public SetupSummaryDto? GetSetup(Guid id)
    {
        using var conn = Open();
        return QuerySummaries(conn, SummarySelect + " WHERE s.Id = $id", ("$id", id.ToString())).FirstOrDefault();
    }

    /// <summary>
    /// Uses a raw reader because ReadVersion takes the reader and the open connection. Returns null
    /// when no version has this id.
    /// </summary>
    public SetupVersionDto? GetVersion(Guid id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM versions WHERE Id = $id";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadVersion(r, conn) : null;
    }

    /// <summary>Every version of a setup, newest first.</summary>
    public IReadOnlyList<SetupVersionDto> GetHistory(Guid setupId)
    {
        // Sequence is unique per setup by the table constraint, so this order is total and the
        // first item is the highest sequence.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM versions WHERE SetupId = $id ORDER BY Sequence DESC";
        cmd.Parameters.AddWithValue("$id", setupId.ToString());
        using var r = cmd.ExecuteReader();
        var versions = new List<SetupVersionDto>();
        while (r.Read()) versions.Add(ReadVersion(r, conn));
        return versions;
    }

    /// <summary>True when an active setup of the same simulator, car and track already has this name.</summary>
    public bool NameExistsActive(string simulatorId, string carId, string trackId, string name, Guid? excludeSetupId = null)
    {
        // All four keys are compared case-insensitively, and the name is trimmed first. Trashed
        // setups never count. Pass excludeSetupId when renaming so the setup does not collide with
        // itself. For example, "Race " matches an active "race" on the same combination.
        using var conn = Open();
        return conn.ExecuteScalar<long>("""
            SELECT COUNT(*) FROM setups
            WHERE Lifecycle = 'Active' AND SimulatorId = @simulatorId COLLATE NOCASE AND CarId = @carId COLLATE NOCASE
              AND TrackId = @trackId COLLATE NOCASE AND Name = @name COLLATE NOCASE AND (@exclude IS NULL OR Id <> @exclude);
            """, new { simulatorId, carId, trackId, name = name.Trim(), exclude = excludeSetupId?.ToString() }) > 0;
    }

    public SetupSummaryDto InsertSetupWithFirstVersion(
        string simulatorId, string carId, string trackId, string name,
        string uploadedById, string uploadedByName, SetupSnapshot snapshot, string? rawText, string note,
        string versionUploadedById, string versionUploadedByName, string? sourcePathHint = null)
    {
        // The setup gets sequence 1, no tags, and an UpdatedAt equal to CreatedAt. The version's
        // author can differ from the setup's owner because both are passed separately.
        var setupId = Guid.NewGuid();
        var versionId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        // The payload file is written before the transaction, so the version row never names a
        // file that does not yet exist.
        var payloadFile = SavePayload(versionId, snapshot, rawText);
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        InsertSetupRow(conn, tx, setupId, versionId, simulatorId, carId, trackId, name,
            uploadedById, uploadedByName, now, sourcePathHint);
        InsertVersion(conn, tx, versionId, setupId, 1, name, note, versionUploadedById, versionUploadedByName, now,
            SetupContentHasher.Compute(snapshot, rawText), null, false, payloadFile);
        tx.Commit();
        // The setup is read back on a new connection after commit, so the returned summary carries
        // the joined active-version fields.
        return GetSetup(setupId)!;
    }

    /// <summary>Adds a version after the newest one and makes it the active version.</summary>
    public SetupVersionDto AddVersion(
        Guid setupId, SetupSnapshot snapshot, string? rawText, string name, string note,
        string uploadedById, string uploadedByName, Guid? restoredFromVersionId, IEnumerable<string>? tags)
    {
        var versionId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var payloadFile = SavePayload(versionId, snapshot, rawText);
        using (var conn = Open())
        using (var tx = conn.BeginTransaction())
        {
            // The next sequence is computed inside the transaction. For example, existing
            // sequences 1, 2 and 5 give 6, and a setup with no versions gives 1. UNIQUE(SetupId,
            // Sequence) rejects a duplicate if two writers compute the same number.
            var sequence = conn.ExecuteScalar<long>(
                "SELECT COALESCE(MAX(Sequence), 0) + 1 FROM versions WHERE SetupId = @id;", new { id = setupId.ToString() }, tx);
            // IsRestoration is derived from whether a source version id was given, so the two
            // columns always agree.
            InsertVersion(conn, tx, versionId, setupId, (int)sequence, name, note, uploadedById, uploadedByName, now,
                SetupContentHasher.Compute(snapshot, rawText), restoredFromVersionId, restoredFromVersionId is not null, payloadFile);
            // Tags differing only in case are dropped before insert. InsertTag trims each label,
            // and INSERT OR IGNORE skips exact repeats. Null tags mean none.
            foreach (var tag in (tags ?? []).Distinct(StringComparer.OrdinalIgnoreCase)) InsertTag(conn, tx, versionId, tag);
            // The new version becomes active, and UpdatedAt moves, which puts the setup first in
            // ListActive.
            conn.Execute("UPDATE setups SET ActiveVersionId = @version, UpdatedAt = @now WHERE Id = @id;",
                new { version = versionId.ToString(), now = Stamp(now), id = setupId.ToString() }, tx);
            tx.Commit();
        }

        return GetVersion(versionId)!;
    }

    /// <summary>
    /// Replaces the version's whole tag set: deletes every row, then inserts trimmed, non-empty,
    /// case-insensitively distinct labels. An empty list clears all tags. UpdatedAt changes only
    /// when this is a setup's active version, so tagging an older version leaves the list order as
    /// it was.
    /// </summary>
    public void SetTags(Guid versionId, IEnumerable<string> tags)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM tags WHERE VersionId = @id;", new { id = versionId.ToString() }, tx);
        foreach (var tag in tags.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            InsertTag(conn, tx, versionId, tag);
        conn.Execute("UPDATE setups SET UpdatedAt = @now WHERE ActiveVersionId = @id;",
            new { now = Stamp(DateTime.UtcNow), id = versionId.ToString() }, tx);
        tx.Commit();
    }

    /// <summary>
    /// Like the other one-line updates below, this goes through UpdateSetup, which also moves
    /// UpdatedAt.
    /// </summary>
    public void SetTrackId(Guid setupId, string trackId) => UpdateSetup(setupId, "TrackId = @value", trackId);

    public void Rename(Guid setupId, string newName) => UpdateSetup(setupId, "Name = @value", newName.Trim());

    /// <summary>
    /// TrashedAt records the trash time that ListTrash orders by and PurgeExpiredTrash measures age
    /// from.
    /// </summary>
    public void MoveToTrash(Guid setupId) =>
        UpdateSetup(setupId, "Lifecycle = 'Trashed', TrashedAt = @value", Stamp(DateTime.UtcNow));

    /// <summary>
    /// Binding null clears TrashedAt, so a restored setup carries no trash time.
    /// </summary>
    public void RestoreFromTrash(Guid setupId) =>
        UpdateSetup(setupId, "Lifecycle = 'Active', TrashedAt = @value", null);

    /// <summary>Deletes a setup, its versions and their payload files.</summary>
    public void DeletePermanently(Guid setupId)
    {
        // File names are read in the same transaction, before the rows go. Tags are deleted first
        // through a subquery on versions, because after the versions are deleted that subquery
        // would find nothing.
        List<string> payloads;
        using (var conn = Open())
        using (var tx = conn.BeginTransaction())
        {
            var id = new { id = setupId.ToString() };
            payloads = conn.Query<string>("SELECT PayloadFile FROM versions WHERE SetupId = @id;", id, tx).ToList();
            conn.Execute("""
                DELETE FROM tags WHERE VersionId IN (SELECT Id FROM versions WHERE SetupId = @id);
                DELETE FROM versions WHERE SetupId = @id;
                DELETE FROM setups WHERE Id = @id;
                """, id, tx);
            tx.Commit();
        }

        // Files are removed only after commit, so a failed commit leaves every file for its
        // surviving rows. A missing file is skipped. A delete error here is thrown after the rows
        // are already gone.
        foreach (var payload in payloads)
        {
            var path = Path.Combine(_payloadDir, payload);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Each setup is deleted on its own. IO, access and SQLite errors are counted instead of
    /// thrown, while any other exception propagates. For example, five trashed setups with one
    /// locked payload give total 5, deleted 4 and failed 1.
    /// </summary>
    public TrashEmptyResult EmptyTrash()
    {
        var trashed = ListTrash();
        var deleted = 0;
        foreach (var setup in trashed)
        {
            try
            {
                DeletePermanently(setup.Id);
                deleted++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException) { }
        }

        return new TrashEmptyResult(trashed.Count, deleted, trashed.Count - deleted);
    }

    /// <summary>Deletes the setups that have been in the trash longer than <paramref name="maxAge"/>.</summary>
    public void PurgeExpiredTrash(TimeSpan maxAge)
    {
        // The cutoff is now minus maxAge. With 30 days, a setup trashed 31 days ago is deleted and
        // one trashed 29 days ago stays. Setups without TrashedAt are skipped, and unlike
        // EmptyTrash, errors propagate.
        var cutoff = DateTime.UtcNow - maxAge;
        foreach (var setup in ListTrash().Where(s => s.TrashedAt is { } at && at.ToUniversalTime() < cutoff))
            DeletePermanently(setup.Id);
    }

    private void UpdateSetup(Guid setupId, string assignment, string? value)
    {
        using var conn = Open();
        conn.Execute($"UPDATE setups SET {assignment}, UpdatedAt = @now WHERE Id = @id;",
            new { value, now = Stamp(DateTime.UtcNow), id = setupId.ToString() });
    }

    /// <summary>
    /// Takes name/value pairs, and a null value is bound as DBNull so the "IS NULL" tests in the
    /// SQL work. The reader is disposed before the tag queries, which then run one per setup on the
    /// same connection.
    /// </summary>
    private static List<SetupSummaryDto> QuerySummaries(SqliteConnection conn, string sql, params (string Name, string? Value)[] args)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, (object?)value ?? DBNull.Value);
        var list = new List<SetupSummaryDto>();
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var setup = ReadSetup(r);
                setup.ActiveVersionName = ReadOptionalString(r, "ActiveVersionName");
                setup.ActiveNote = ReadOptionalString(r, "ActiveNote");
                setup.ActiveAuthor = ReadOptionalString(r, "ActiveAuthor");
                list.Add(setup);
            }
        }

        // ActiveTags come back ordered by label. A setup whose active version has no tags gets an
        // empty list.
        foreach (var setup in list)
            setup.ActiveTags = conn.Query<string>("SELECT Label FROM tags WHERE VersionId = @id ORDER BY Label;",
                new { id = setup.ActiveVersionId.ToString() }).ToList();
        return list;
    }

    /// <summary>
    /// Converts to UTC and formats as round-trip ISO 8601 ending in Z with seven fraction digits.
    /// The text width is fixed, so text order equals time order.
    /// </summary>
    private static string Stamp(DateTime utc) => utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every new row starts Active, with no TrashedAt, a trimmed name, and CreatedAt and UpdatedAt
    /// set to the same stamp.
    /// </summary>
    private static void InsertSetupRow(SqliteConnection conn, SqliteTransaction tx, Guid setupId, Guid versionId,
        string simulatorId, string carId, string trackId, string name, string ownerId, string ownerDisplay,
        DateTime createdAtUtc, string? sourcePathHint = null) =>
        conn.Execute("""
            INSERT INTO setups (Id, SimulatorId, CarId, TrackId, Name, OwnerId, OwnerDisplay, Lifecycle, TrashedAt,
                                ActiveVersionId, CreatedAt, UpdatedAt, SourcePathHint)
            VALUES (@Id, @SimulatorId, @CarId, @TrackId, @Name, @OwnerId, @OwnerDisplay, 'Active', NULL,
                    @ActiveVersionId, @CreatedAt, @CreatedAt, @SourcePathHint);
            """, new
        {
            Id = setupId.ToString(), SimulatorId = simulatorId, CarId = carId, TrackId = trackId, Name = name.Trim(),
            OwnerId = ownerId, OwnerDisplay = ownerDisplay, ActiveVersionId = versionId.ToString(),
            CreatedAt = Stamp(createdAtUtc), SourcePathHint = sourcePathHint
        }, tx);

    /// <summary>
    /// IsRestoration is stored as 0 or 1 because the column is INTEGER. A null
    /// restoredFromVersionId is stored as NULL.
    /// </summary>
    private static void InsertVersion(SqliteConnection conn, SqliteTransaction tx, Guid versionId, Guid setupId,
        int sequence, string name, string note, string authorId, string authorDisplay, DateTime createdAtUtc,
        string contentHash, Guid? restoredFromVersionId, bool isRestoration, string payloadFile) =>
        conn.Execute("""
            INSERT INTO versions (Id, SetupId, Sequence, Name, Note, AuthorId, AuthorDisplay, CreatedAt, ContentHash,
                                  RestoredFromVersionId, IsRestoration, PayloadFile)
            VALUES (@Id, @SetupId, @Sequence, @Name, @Note, @AuthorId, @AuthorDisplay, @CreatedAt, @ContentHash,
                    @RestoredFromVersionId, @IsRestoration, @PayloadFile);
            """, new
        {
            Id = versionId.ToString(), SetupId = setupId.ToString(), Sequence = sequence, Name = name, Note = note,
            AuthorId = authorId, AuthorDisplay = authorDisplay, CreatedAt = Stamp(createdAtUtc), ContentHash = contentHash,
            RestoredFromVersionId = restoredFromVersionId?.ToString(), IsRestoration = isRestoration ? 1 : 0,
            PayloadFile = payloadFile
        }, tx);

    /// <summary>
    /// The label is trimmed here, after callers have deduplicated it. The primary key and INSERT OR
    /// IGNORE keep one row per version and exact label.
    /// </summary>
    private static void InsertTag(SqliteConnection conn, SqliteTransaction tx, Guid versionId, string tag) =>
        conn.Execute("INSERT OR IGNORE INTO tags (VersionId, Label) VALUES (@id, @label);",
            new { id = versionId.ToString(), label = tag.Trim() }, tx);

    // ---------- Payload files ----------

    private sealed record StoredPayload(SetupSnapshot Snapshot, string? RawText);

    /// <summary>
    /// Reads the whole file. A missing file makes File.ReadAllBytes throw, and a file holding JSON
    /// null throws InvalidDataException.
    /// </summary>
    private StoredPayload LoadPayload(string payloadFile) =>
        JsonSerializer.Deserialize<StoredPayload>(File.ReadAllBytes(Path.Combine(_payloadDir, payloadFile)), JsonOpts)
        ?? throw new InvalidDataException("Empty setup payload.");

    /// <summary>Writes a version's payload file and returns its name.</summary>
    private string SavePayload(Guid versionId, SetupSnapshot snapshot, string? rawText)
    {
        // The file name is the version id, so ReceivedPayloadPath, given the same version id,
        // names this same file.
        var file = $"{versionId}.json";
        WriteFileAtomically(Path.Combine(_payloadDir, file),
            JsonSerializer.SerializeToUtf8Bytes(new StoredPayload(snapshot, rawText), JsonOpts));
        return file;
    }

    /// <summary>
    /// Writes to path plus ".tmp", flushes to disk, then renames over the target. Readers therefore
    /// see either the whole old file or the whole new one. The rename replaces any existing file.
    /// </summary>
    private static void WriteFileAtomically(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Lowercase hex is compared ordinally everywhere, so the digests recorded by callers must be
    /// lowercase too.
    /// </summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    // ---------- Received setups ----------

    private string ReceivedDir => Path.Combine(Path.GetDirectoryName(_dbPath)!, "received-setups");

    /// <summary>
    /// The file lives in received-setups next to the database. Guid.Parse followed by default
    /// formatting normalizes the stored id text before it becomes a file name.
    /// </summary>
    private string ReceivedOriginalPath(ReceivedSetupIntent intent) =>
        Path.Combine(ReceivedDir, $"{Guid.Parse(intent.LocalSavedCopyId)}.mpwsetup");

    /// <summary>The received payload is published as the version's payload file.</summary>
    private string ReceivedPayloadPath(ReceivedSetupIntent intent) =>
        Path.Combine(_payloadDir, $"{Guid.Parse(intent.VersionId)}.json");

    /// <summary>
    /// Builds the stored form of a received setup. A confirmed author's name replaces the payload's
    /// display name unless it is blank. RawBytes and RawText prefer the payload's values and fall
    /// back to the snapshot's. CreatedAtUtc is the time of preparation.
    /// </summary>
    private static PreparedReceivedSetup PrepareReceivedSetup(SetupPortablePayload payload, string receiverDisplay, ConfirmedAuthor? author)
    {
        // Serializing and deserializing gives a separate snapshot, so setting RawBytes below never
        // changes the payload's Summary. When Summary is null, a new snapshot is built from the
        // payload's sections.
        var snapshot = JsonSerializer.Deserialize<SetupSnapshot>(
            JsonSerializer.SerializeToUtf8Bytes(payload.Summary ?? new SetupSnapshot { Sections = payload.Sections }, JsonOpts), JsonOpts)!;
        snapshot.RawBytes = payload.RawBytes ?? snapshot.RawBytes;
        return new PreparedReceivedSetup
        {
            SimulatorId = payload.SimulatorId,
            CarId = payload.CarId,
            TrackId = payload.TrackId,
            Name = payload.Name,
            ReceiverDisplay = receiverDisplay,
            AuthorId = payload.AuthorId,
            AuthorDisplay = string.IsNullOrWhiteSpace(author?.Name) ? payload.AuthorDisplay : author.Name,
            Note = payload.Note,
            Tags = [.. payload.Tags],
            Snapshot = snapshot,
            RawText = payload.RawText ?? snapshot.RawText!,
            CreatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// This is the same StoredPayload shape that SavePayload writes, so the digest of these bytes
    /// is the digest of the payload file itself.
    /// </summary>
    private static byte[] SerializeReceivedPayload(PreparedReceivedSetup prepared) =>
        JsonSerializer.SerializeToUtf8Bytes(new StoredPayload(prepared.Snapshot, prepared.RawText), JsonOpts);

    /// <summary>The prepared setup of an intent, checked against the payload digest it recorded.</summary>
    private static PreparedReceivedSetup ReadPrepared(ReceivedSetupIntent intent)
    {
        // Deserializes the stored prepared setup, then serializes its payload again and compares
        // digests. This check only passes while the serializer and the StoredPayload shape
        // reproduce exactly the bytes digested at recording time.
        var prepared = JsonSerializer.Deserialize<PreparedReceivedSetup>(intent.PreparedJson, JsonOpts)
            ?? throw new InvalidDataException("The received setup intent has no prepared setup.");
        if (prepared.SchemaVersion != 1 ||
            !string.Equals(Digest(SerializeReceivedPayload(prepared)), intent.PayloadDigestSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The received setup intent does not match its payload digest.");
        return prepared;
    }

    /// <summary>
    /// The new bytes are checked before anything is written. If the target already holds a file
    /// with that digest, the method returns without writing, so repeated publishes do nothing. A
    /// target with any other content is replaced atomically.
    /// </summary>
    private static void PublishReceivedFile(string path, byte[] bytes, string digestSha256)
    {
        if (!string.Equals(Digest(bytes), digestSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The received setup file does not match its digest.");
        if (File.Exists(path) && string.Equals(Digest(File.ReadAllBytes(path)), digestSha256, StringComparison.Ordinal))
            return;
        WriteFileAtomically(path, bytes);
    }

    /// <summary>
    /// Opens, hashes and disposes. It throws when the file is missing or its digest differs.
    /// </summary>
    private static void VerifyReceivedFile(string path, string digestSha256)
    {
        using var _ = OpenVerifiedReceivedFile(path, digestSha256);
    }

    /// <summary>Opens a published file and checks its digest; the open stream keeps it from being replaced.</summary>
    private static FileStream OpenVerifiedReceivedFile(string path, string digestSha256)
    {
        // FileShare.Read lets other readers in but blocks writers and deleters while the stream is
        // open. Hashing reads to the end, so a caller that wants the contents must seek back to
        // the start first.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), digestSha256, StringComparison.Ordinal))
                throw new InvalidDataException("A received setup file changed after it was published.");
            return stream;
        }
        catch
        {
            // On a mismatch or a read error the stream is disposed before rethrowing. On success
            // the caller owns the stream and must dispose it.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Both ids must be valid Guid text, or Guid.Parse throws.
    /// </summary>
    private static ReceivedSetupCopy Receipt(ReceivedSetupIntent intent) =>
        new(Guid.Parse(intent.LocalSavedCopyId), Guid.Parse(intent.VersionId));

    public sealed partial record ReceivedSetupCopy(Guid LocalSavedCopyId, Guid VersionId);

    // ---------- Saved laps ----------

    private string SavedLapDir => Path.Combine(Path.GetDirectoryName(_dbPath)!, "saved-laps");

    /// <summary>
    /// The name is the copy id in lowercase "D" form plus ".mpwlap". CleanupDeletedSavedLapsAsync
    /// builds the same path by hand, so the two must stay in step.
    /// </summary>
    private string SavedLapPath(SavedLapRow row) =>
        Path.Combine(SavedLapDir, $"{Guid.Parse(row.LocalSavedCopyId):D}.mpwlap");

    /// <summary>
    /// Every saved-lap method calls this on its connection before querying. It first runs
    /// LocalActionOutbox.InitializeWriterAsync on the same connection. The copies table allows one
    /// copy per account, origin and source, and its CHECK admits only 'committed'. Tombstones hold
    /// a file state of pending or deleted.
    /// </summary>
    private static async Task EnsureSavedLapSchemaAsync(SqliteConnection conn)
    {
        await LocalActionOutbox.InitializeWriterAsync(conn);
        await conn.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS SavedLapCopies (
                AccountId TEXT NOT NULL, LocalSavedCopyId TEXT NOT NULL, Origin TEXT NOT NULL, SourceId TEXT NOT NULL,
                ArtifactDigestSha256 TEXT NOT NULL, MetaJson TEXT NOT NULL, SavedAtUtc TEXT NOT NULL,
                State TEXT NOT NULL CHECK(State IN ('committed')), ActionId TEXT NULL, AckId TEXT NULL, ServiceOrigin TEXT NULL,
                PRIMARY KEY(AccountId, LocalSavedCopyId), UNIQUE(AccountId, Origin, SourceId));
            CREATE TABLE IF NOT EXISTS SavedLapTombstones (
                AccountId TEXT NOT NULL, LocalSavedCopyId TEXT NOT NULL, Origin TEXT NOT NULL, SourceId TEXT NOT NULL,
                PublicationId TEXT NOT NULL, ArtifactDigestSha256 TEXT NOT NULL, ActionId TEXT NULL,
                DeletedAtUtc TEXT NOT NULL, FileState TEXT NOT NULL CHECK(FileState IN ('pending','deleted')),
                PRIMARY KEY(AccountId, LocalSavedCopyId));
            """);
    }

    /// <summary>
    /// Copies a validated lap artifact into the saved laps and records it; a delivery also queues its
    /// saved acknowledgement. Saving the same source again returns the existing copy.
    /// </summary>
    public async Task<SavedLapCopy> CommitValidatedSavedLapAsync(
        Guid accountId, SavedLapOrigin origin, Guid sourceId, string artifactDigestSha256, string downloadedFile,
        SavedLapMeta meta, string serviceOrigin, Guid? actionId = null)
    {
        // An empty account or source id is rejected before any file or row is touched.
        if (accountId == Guid.Empty || sourceId == Guid.Empty)
            throw new ArgumentException("A recipient and source are required.");
        // Only delivery saves normalize the service origin. Other origins store it exactly as
        // passed.
        if (origin == SavedLapOrigin.Delivery) serviceOrigin = ApiServiceOrigin.Normalize(serviceOrigin);
        await using var conn = Open();
        await EnsureSavedLapSchemaAsync(conn);
        var key = new { a = accountId.ToString("D"), o = origin.ToString(), s = sourceId.ToString("D") };
        // A saved copy with the same digest is returned as is, ack id included, so a repeated save
        // makes no new copy. Different bytes for the same source throw instead.
        var existing = await conn.QuerySingleOrDefaultAsync<SavedLapRow>(
            "SELECT * FROM SavedLapCopies WHERE AccountId=@a AND Origin=@o AND SourceId=@s;", key);
        if (existing is not null)
        {
            if (!string.Equals(existing.ArtifactDigestSha256, artifactDigestSha256, StringComparison.Ordinal))
                throw new InvalidOperationException("This source is already saved with different bytes.");
            return new SavedLapCopy(Guid.Parse(existing.LocalSavedCopyId),
                string.IsNullOrEmpty(existing.AckId) ? null : Guid.Parse(existing.AckId));
        }
        // A save carrying an action id that a tombstone already records is refused with
        // SavedLapDeletedException, so that action cannot bring back a deleted copy.
        if (actionId is { } action && await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM SavedLapTombstones WHERE AccountId=@a AND ActionId=@action;",
                new { key.a, action = action.ToString("D") }) > 0)
            throw new SavedLapDeletedException();

        var localId = Guid.NewGuid();
        // Only delivery copies get an acknowledgement id, and only those queue an acknowledgement
        // below.
        Guid? ackId = origin == SavedLapOrigin.Delivery ? Guid.NewGuid() : null;
        // Null action and ack ids are stored as NULL, and the saved time is round-trip text so the
        // list can sort by it.
        var row = new SavedLapRow
        {
            AccountId = key.a, LocalSavedCopyId = localId.ToString("D"), Origin = key.o, SourceId = key.s,
            ArtifactDigestSha256 = artifactDigestSha256, MetaJson = JsonSerializer.Serialize(meta, JsonOpts),
            SavedAtUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), State = "committed",
            ActionId = actionId?.ToString("D")!, AckId = ackId?.ToString("D")!, ServiceOrigin = serviceOrigin
        };
        // The downloaded bytes are checked against the digest and published before the
        // transaction. A digest mismatch throws while there is still no row.
        var path = SavedLapPath(row);
        PublishReceivedFile(path, await File.ReadAllBytesAsync(downloadedFile), artifactDigestSha256);
        // The row insert and the queued acknowledgement share one transaction, so either both are
        // committed or neither is.
        await using var tx = conn.BeginTransaction();
        try
        {
            await conn.ExecuteAsync("""
                INSERT INTO SavedLapCopies (AccountId, LocalSavedCopyId, Origin, SourceId, ArtifactDigestSha256, MetaJson,
                                            SavedAtUtc, State, ActionId, AckId, ServiceOrigin)
                VALUES (@AccountId, @LocalSavedCopyId, @Origin, @SourceId, @ArtifactDigestSha256, @MetaJson,
                        @SavedAtUtc, @State, @ActionId, @AckId, @ServiceOrigin);
                """, row, tx);
            if (ackId is { } ack)
                await LocalActionOutbox.EnqueueSavedDeliveryAckAsync(conn, tx, new LocalActionOutbox.SavedDeliveryAck(
                    accountId, sourceId, new DeliverySavedAcknowledgementRequest
                    {
                        AckId = ack, LocalSavedCopyId = localId, DigestSha256 = artifactDigestSha256
                    }, serviceOrigin));
            await tx.CommitAsync();
        }
        catch
        {
            // After rollback, the file just published under the new copy id is removed, so no
            // row-less artifact stays behind.
            await tx.RollbackAsync();
            if (File.Exists(path)) File.Delete(path);
            throw;
        }

        return new SavedLapCopy(localId, ackId);
    }

    /// <summary>
    /// Lists committed copies newest first. A row whose metadata reads as null is skipped, and an
    /// origin text the enum does not know makes Enum.Parse throw. FileAvailable reflects whether
    /// the artifact exists on disk when the list is built.
    /// </summary>
    public async Task<IReadOnlyList<SavedLapRecord>> ListSavedLapsAsync(Guid accountId)
    {
        await using var conn = Open();
        await EnsureSavedLapSchemaAsync(conn);
        var rows = await conn.QueryAsync<SavedLapRow>(
            "SELECT * FROM SavedLapCopies WHERE AccountId=@a AND State='committed' ORDER BY SavedAtUtc DESC;",
            new { a = accountId.ToString("D") });
        var records = new List<SavedLapRecord>();
        foreach (var row in rows)
        {
            if (JsonSerializer.Deserialize<SavedLapMeta>(row.MetaJson, JsonOpts) is not { } meta) continue;
            records.Add(new SavedLapRecord(Guid.Parse(row.LocalSavedCopyId), Enum.Parse<SavedLapOrigin>(row.Origin), meta,
                row.ArtifactDigestSha256, DateTimeOffset.Parse(row.SavedAtUtc, CultureInfo.InvariantCulture),
                File.Exists(SavedLapPath(row))));
        }

        return records;
    }

    /// <summary>Deletes the files of deleted saved laps that an earlier deletion could not remove.</summary>
    public async Task CleanupDeletedSavedLapsAsync(Guid accountId)
    {
        await using var conn = Open();
        await EnsureSavedLapSchemaAsync(conn);
        // Only tombstones still marked pending are retried. Ones already marked deleted are left
        // alone.
        var pending = await conn.QueryAsync<string>(
            "SELECT LocalSavedCopyId FROM SavedLapTombstones WHERE AccountId=@a AND FileState='pending';",
            new { a = accountId.ToString("D") });
        // ToList parses every id before any file is touched, so a malformed id throws before
        // anything is deleted.
        foreach (var id in pending.Select(Guid.Parse).ToList())
            await TryRemoveSavedLapFileAsync(conn, accountId, id,
                Path.Combine(SavedLapDir, $"{id:D}.mpwlap"));
    }

    /// <summary>Removes a deleted copy's file and marks its tombstone; false when the file stays for later.</summary>
    private static async Task<bool> TryRemoveSavedLapFileAsync(SqliteConnection conn, Guid accountId, Guid localSavedCopyId, string artifactPath)
    {
        // A file that is already absent counts as removed. An IO or access error returns false and
        // leaves the tombstone pending for the next cleanup. The tombstone update runs without a
        // transaction.
        try
        {
            if (File.Exists(artifactPath)) File.Delete(artifactPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        await conn.ExecuteAsync(
            "UPDATE SavedLapTombstones SET FileState='deleted' WHERE AccountId=@a AND LocalSavedCopyId=@c;",
            new { a = accountId.ToString("D"), c = localSavedCopyId.ToString("D") });
        return true;
    }

    // ---------- Source removals ----------

    private sealed class SourceRemovalRow
    {
        public string AccountId { get; set; } = "";
        public string ServiceOrigin { get; set; } = "";
        public string RemovalOperationId { get; set; } = "";
        public string Kind { get; set; } = "";
        public string SourceLocalId { get; set; } = "";
        public long SourceEpoch { get; set; }
        public string Action { get; set; } = "";
        public string State { get; set; } = "";
        public long? AcknowledgedEpoch { get; set; }
        public string? FailureCode { get; set; }

        /// <summary>
        /// Throws on any id that is not a Guid or any action or state name its enum does not
        /// define.
        /// </summary>
        public SourceRemoval ToRemoval() => new(Guid.Parse(AccountId), ServiceOrigin, Guid.Parse(RemovalOperationId), Kind,
            Guid.Parse(SourceLocalId), SourceEpoch, Enum.Parse<SourceRemovalAction>(Action),
            Enum.Parse<SourceRemovalState>(State), AcknowledgedEpoch, FailureCode);
    }

    /// <summary>
    /// Flattens a removal into parameter names that match the columns, with Guids in "D" form and
    /// enums by name. CreateAsync and AdvanceAsync both use it.
    /// </summary>
    private static object Row(SourceRemoval removal) => new
    {
        AccountId = removal.AccountId.ToString("D"), removal.ServiceOrigin,
        RemovalOperationId = removal.RemovalOperationId.ToString("D"), removal.Kind,
        SourceLocalId = removal.SourceLocalId.ToString("D"), removal.SourceEpoch, Action = removal.Action.ToString(),
        State = removal.State.ToString(), removal.AcknowledgedEpoch, removal.FailureCode
    };

    /// <summary>
    /// RemovalOperationId is the primary key, so inserting the same operation twice throws a
    /// SqliteException.
    /// </summary>
    public async Task CreateAsync(SourceRemoval removal, CancellationToken cancellationToken = default)
    {
        await using var conn = Open();
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO SourceRemovals (AccountId, ServiceOrigin, RemovalOperationId, Kind, SourceLocalId, SourceEpoch,
                                        Action, State, AcknowledgedEpoch, FailureCode)
            VALUES (@AccountId, @ServiceOrigin, @RemovalOperationId, @Kind, @SourceLocalId, @SourceEpoch,
                    @Action, @State, @AcknowledgedEpoch, @FailureCode);
            """, Row(removal), cancellationToken: cancellationToken));
    }

    /// <summary>
    /// All three keys must match. Returns null when there is no such row.
    /// </summary>
    public async Task<SourceRemoval?> GetAsync(Guid accountId, string serviceOrigin, Guid removalOperationId,
        CancellationToken cancellationToken = default)
    {
        await using var conn = Open();
        var row = await conn.QuerySingleOrDefaultAsync<SourceRemovalRow>(new CommandDefinition(
            "SELECT * FROM SourceRemovals WHERE AccountId=@a AND ServiceOrigin=@o AND RemovalOperationId=@id;",
            new { a = accountId.ToString("D"), o = serviceOrigin, id = removalOperationId.ToString("D") },
            cancellationToken: cancellationToken));
        return row?.ToRemoval();
    }

    /// <summary>
    /// Returns the earliest inserted matching row, by rowid, whatever its state. Rows leave the
    /// table only through CloseAsync.
    /// </summary>
    public async Task<SourceRemoval?> FindOpenAsync(Guid accountId, string serviceOrigin, string kind, Guid sourceLocalId,
        CancellationToken cancellationToken = default)
    {
        await using var conn = Open();
        var row = await conn.QueryFirstOrDefaultAsync<SourceRemovalRow>(new CommandDefinition(
            "SELECT * FROM SourceRemovals WHERE AccountId=@a AND ServiceOrigin=@o AND Kind=@kind AND SourceLocalId=@s ORDER BY rowid;",
            new { a = accountId.ToString("D"), o = serviceOrigin, kind, s = sourceLocalId.ToString("D") },
            cancellationToken: cancellationToken));
        return row?.ToRemoval();
    }

    /// <summary>
    /// Every row of this account and origin, in insertion order.
    /// </summary>
    public async Task<IReadOnlyList<SourceRemoval>> ListOpenAsync(Guid accountId, string serviceOrigin,
        CancellationToken cancellationToken = default)
    {
        await using var conn = Open();
        var rows = await conn.QueryAsync<SourceRemovalRow>(new CommandDefinition(
            "SELECT * FROM SourceRemovals WHERE AccountId=@a AND ServiceOrigin=@o ORDER BY rowid;",
            new { a = accountId.ToString("D"), o = serviceOrigin }, cancellationToken: cancellationToken));
        return rows.Select(row => row.ToRemoval()).ToList();
    }

    /// <summary>
    /// A null failure code or ack epoch keeps the previous value, so this method cannot clear
    /// either one. The update matches on the operation id alone, and the returned record is the new
    /// state.
    /// </summary>
    public async Task<SourceRemoval> AdvanceAsync(SourceRemoval removal, SourceRemovalState state,
        string? failureCode = null, long? remoteAckEpoch = null, CancellationToken cancellationToken = default)
    {
        var next = removal with
        {
            State = state,
            FailureCode = failureCode ?? removal.FailureCode,
            AcknowledgedEpoch = remoteAckEpoch ?? removal.AcknowledgedEpoch
        };
        await using var conn = Open();
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE SourceRemovals SET State=@State, FailureCode=@FailureCode, AcknowledgedEpoch=@AcknowledgedEpoch
            WHERE RemovalOperationId=@RemovalOperationId;
            """, Row(next), cancellationToken: cancellationToken));
        return next;
    }

    /// <summary>A closed removal is no longer open: its row goes.</summary>
    public async Task CloseAsync(SourceRemoval removal, CancellationToken cancellationToken = default)
    {
        // Deleting a missing row does nothing and does not throw.
        await using var conn = Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM SourceRemovals WHERE RemovalOperationId=@id;",
            new { id = removal.RemovalOperationId.ToString("D") }, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The nullable tuple makes a missing row come back as null, which yields epoch 0 and never
    /// shared.
    /// </summary>
    public async Task<SourceEpochRecord> EpochAsync(Guid accountId, string serviceOrigin, string kind, Guid sourceLocalId,
        CancellationToken cancellationToken = default)
    {
        await using var conn = Open();
        var row = await conn.QuerySingleOrDefaultAsync<(long Epoch, long EverShared)?>(new CommandDefinition(
            "SELECT Epoch, EverShared FROM SourceEpochs WHERE AccountId=@a AND ServiceOrigin=@o AND Kind=@kind AND SourceLocalId=@s;",
            new { a = accountId.ToString("D"), o = serviceOrigin, kind, s = sourceLocalId.ToString("D") },
            cancellationToken: cancellationToken));
        return row is { } found ? new SourceEpochRecord(found.Epoch, found.EverShared != 0) : new SourceEpochRecord(0, false);
    }

    /// <summary>Records a source's epoch; the stored epoch never goes back and "ever shared" never clears.</summary>
    public async Task RecordEpochAsync(Guid accountId, string serviceOrigin, string kind, Guid sourceLocalId, long epoch,
        bool everShared, CancellationToken cancellationToken = default)
    {
        // The upsert keeps the larger value of each column. For example, stored (5, shared) plus a
        // record of (3, not shared) stays (5, shared), and a later (7, not shared) becomes (7,
        // shared).
        await using var conn = Open();
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO SourceEpochs (AccountId, ServiceOrigin, Kind, SourceLocalId, Epoch, EverShared)
            VALUES (@a, @o, @kind, @s, @epoch, @shared)
            ON CONFLICT(AccountId, ServiceOrigin, Kind, SourceLocalId) DO UPDATE SET
                Epoch = MAX(Epoch, excluded.Epoch), EverShared = MAX(EverShared, excluded.EverShared);
            """, new { a = accountId.ToString("D"), o = serviceOrigin, kind, s = sourceLocalId.ToString("D"), epoch, shared = everShared ? 1 : 0 },
            cancellationToken: cancellationToken));
    }
}
