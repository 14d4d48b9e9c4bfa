/*
 * Stores setups received from other accounts in the local SQLite setup library, and turns stored
 * setup and version rows back into DTOs. Friends publications are saved in a single transaction
 * keyed by account and publication. Delivered setups take two phases: an intent row is recorded,
 * the original and payload files are published against stored digests, and then
 * CommitReceivedAsync completes the copy. RecoverReceivedSetupsAsync later finishes any intents
 * whose files already exist. On both paths a repeat with the same digest returns the existing ids,
 * and a different digest throws.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

public sealed partial class SetupLibraryStore : ISourceRemovalStore
{
    // ---------- Row decoding ----------

    private static SetupSummaryDto ReadSetup(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("Id"))),
        SimulatorId = r.GetString(r.GetOrdinal("SimulatorId")),
        CarId = r.GetString(r.GetOrdinal("CarId")),
        TrackId = r.GetString(r.GetOrdinal("TrackId")),
        Name = r.GetString(r.GetOrdinal("Name")),
        OwnerId = r.GetString(r.GetOrdinal("OwnerId")),
        OwnerDisplay = r.GetString(r.GetOrdinal("OwnerDisplay")),
        Visibility = SetupVisibility.Private,
        Lifecycle = r.GetString(r.GetOrdinal("Lifecycle")) == "Trashed"
            ? SetupLifecycle.Trashed : SetupLifecycle.Active,
        TrashedAt = r.IsDBNull(r.GetOrdinal("TrashedAt"))
            ? null : DateTime.Parse(r.GetString(r.GetOrdinal("TrashedAt")), null,
                System.Globalization.DateTimeStyles.RoundtripKind),
        ActiveVersionId = Guid.Parse(r.GetString(r.GetOrdinal("ActiveVersionId"))),
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("CreatedAt")), null,
            System.Globalization.DateTimeStyles.RoundtripKind),
        UpdatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("UpdatedAt")), null,
            System.Globalization.DateTimeStyles.RoundtripKind),
        SourcePathHint = r.IsDBNull(r.GetOrdinal("SourcePathHint"))
            ? null : r.GetString(r.GetOrdinal("SourcePathHint"))
    };

    /// <summary>
    /// Builds a version DTO from the current row. The payload comes from its file through
    /// LoadPayload, and the tags come from a second query run on the same connection while the
    /// caller's reader is still open.
    /// </summary>
    private SetupVersionDto ReadVersion(SqliteDataReader r, SqliteConnection conn)
    {
        var versionId = Guid.Parse(r.GetString(r.GetOrdinal("Id")));
        var payloadFile = r.GetString(r.GetOrdinal("PayloadFile"));
        var payload = LoadPayload(payloadFile);

        var tags = new List<string>();
        // Costs one extra query per version row; tags are read in whatever order SQLite returns
        // them.
        using (var tc = conn.CreateCommand())
        {
            tc.CommandText = "SELECT Label FROM tags WHERE VersionId = $id";
            tc.Parameters.AddWithValue("$id", versionId.ToString());
            using var tr = tc.ExecuteReader();
            while (tr.Read()) tags.Add(tr.GetString(0));
        }

        // Name falls back to Note when the Name column is absent, NULL or whitespace, so rows that
        // lack a name still show a label.
        return new SetupVersionDto
        {
            Id = versionId,
            SetupId = Guid.Parse(r.GetString(r.GetOrdinal("SetupId"))),
            Sequence = r.GetInt32(r.GetOrdinal("Sequence")),
            Name = FirstNonEmpty(ReadOptionalString(r, "Name"), r.GetString(r.GetOrdinal("Note"))),
            Note = r.GetString(r.GetOrdinal("Note")),
            AuthorId = r.GetString(r.GetOrdinal("AuthorId")),
            AuthorDisplay = r.GetString(r.GetOrdinal("AuthorDisplay")),
            CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("CreatedAt")), null,
                System.Globalization.DateTimeStyles.RoundtripKind),
            ContentHash = r.GetString(r.GetOrdinal("ContentHash")),
            RestoredFromVersionId = r.IsDBNull(r.GetOrdinal("RestoredFromVersionId"))
                ? null : Guid.Parse(r.GetString(r.GetOrdinal("RestoredFromVersionId"))),
            IsRestoration = r.GetInt32(r.GetOrdinal("IsRestoration")) == 1,
            Tags = tags,
            Snapshot = payload.Snapshot,
            RawText = payload.RawText,
            RawBytes = payload.Snapshot.RawBytes
        };
    }

    /// <summary>
    /// Returns an empty string both for a NULL value and for a column the query did not select.
    /// This lets one decoder serve result sets with and without the column.
    /// </summary>
    private static string ReadOptionalString(SqliteDataReader r, string column)
    {
        try
        {
            var ordinal = r.GetOrdinal(column);
            // A lookup for a missing column throws, and the exception is turned into an empty
            // string below; any other exception still propagates.
            return r.IsDBNull(ordinal) ? string.Empty : r.GetString(ordinal);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Whitespace counts as empty, so ("  ", "baseline") returns "baseline" and ("Wet", "baseline")
    /// returns "Wet".
    /// </summary>
    private static string FirstNonEmpty(string preferred, string fallback)
        => string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;

    /// <summary>
    /// Commits one already-validated friends publication as a local saved copy.
    /// A repeated commit with the same digest returns the existing copy.
    /// </summary>
    public async Task<ReceivedFriendsSetupCopy> CommitValidatedFriendsSetupAsync(
      Guid accountId, string receiverDisplay, Guid publicationId,
      string artifactDigestSha256, SetupPortablePayload validatedPayload,
      ConfirmedAuthor? author = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Received setup persistence currently requires Windows.");
        ArgumentNullException.ThrowIfNull(validatedPayload);
        // The digest must be exactly 64 lowercase hex characters. Because 'and' binds tighter than
        // 'or', the pattern rejects anything below '0', anything between '9' and 'a' (uppercase
        // 'A' included) and anything above 'f'.
        if (accountId == Guid.Empty || publicationId == Guid.Empty ||
            artifactDigestSha256 is not { Length: 64 } || artifactDigestSha256
                .Any(static c => c is < '0' or > '9' and < 'a' or > 'f'))
            throw new ArgumentException("Invalid friends publication identity or digest.");
        // Preparation runs before the database is opened, so a bad payload throws without touching
        // storage.
        var prepared = PrepareReceivedSetup(validatedPayload, receiverDisplay, author);

        await using var conn = Open();
        // The table is created on first use. Its primary key allows one saved copy per account and
        // publication, and the UNIQUE columns keep copy and version ids from being shared between
        // rows.
        await conn.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS ReceivedFriendsSetupSaves (
            AccountId TEXT NOT NULL, PublicationId TEXT NOT NULL, ArtifactDigestSha256 TEXT NOT NULL,
            LocalSavedCopyId TEXT NOT NULL UNIQUE, VersionId TEXT NOT NULL UNIQUE,
            PRIMARY KEY(AccountId, PublicationId));
            """);
        // Dapper maps the columns to the tuple by position. When no row matches, the default tuple
        // has a null Setup.
        var existing = await conn.QuerySingleOrDefaultAsync<(string Digest, string Setup, string Version)>(
          "SELECT ArtifactDigestSha256,LocalSavedCopyId,VersionId FROM ReceivedFriendsSetupSaves WHERE AccountId=@AccountId AND PublicationId=@PublicationId;",
          new { AccountId = accountId.ToString("D"), PublicationId = publicationId.ToString("D") });
        // A repeated commit writes nothing. It returns the stored ids when the digest matches and
        // throws when the publication now names different bytes.
        if (existing.Setup is not null)
        {
            if (!string.Equals(existing.Digest, artifactDigestSha256, StringComparison.Ordinal))
                throw new InvalidOperationException("This publication already identifies different bytes.");
            return new ReceivedFriendsSetupCopy(Guid.Parse(existing.Setup), Guid.Parse(existing.Version));
        }

        var setupId = Guid.NewGuid();
        var versionId = Guid.NewGuid();
        // The payload file is written before the transaction starts, so the catch below must
        // remove it if any insert fails.
        string? payloadFile = SavePayload(versionId, prepared.Snapshot, prepared.RawText);
        await using var tx = conn.BeginTransaction();
        try
        {
            InsertSetupRow(conn, tx, setupId, versionId, prepared.SimulatorId, prepared.CarId,
                prepared.TrackId, prepared.Name, accountId.ToString("D"), prepared.ReceiverDisplay,
                prepared.CreatedAtUtc);
            // A received copy starts at sequence 1 with no restored-from version and is not a
            // restoration. Its hash is computed from the prepared snapshot and raw text.
            InsertVersion(conn, tx, versionId, setupId, 1, prepared.Name, prepared.Note, prepared.AuthorId,
              prepared.AuthorDisplay, prepared.CreatedAtUtc,
              SetupContentHasher.Compute(prepared.Snapshot, prepared.RawText), null, false, payloadFile);
            foreach (var tag in prepared.Tags) InsertTag(conn, tx, versionId, tag);
            // The mapping row joins the same transaction as the setup, version and tag rows, so
            // either all of them appear or none do.
            await conn.ExecuteAsync("""
                INSERT INTO ReceivedFriendsSetupSaves
                (AccountId,PublicationId,ArtifactDigestSha256,LocalSavedCopyId,VersionId)
                VALUES(@AccountId,@PublicationId,@ArtifactDigestSha256,@LocalSavedCopyId,@VersionId);
                """, new { AccountId = accountId.ToString("D"), PublicationId = publicationId.ToString("D"),
                    ArtifactDigestSha256 = artifactDigestSha256, LocalSavedCopyId = setupId.ToString("D"),
                    VersionId = versionId.ToString("D") }, tx);
            await tx.CommitAsync();
            return new ReceivedFriendsSetupCopy(setupId, versionId);
        }
        catch
        {
            // Rolls back the rows, deletes the payload file written above if it exists, and
            // rethrows the original exception.
            await tx.RollbackAsync();
            var storedPath = Path.Combine(_payloadDir, payloadFile);
            if (File.Exists(storedPath)) File.Delete(storedPath);
            throw;
        }
    }

    // ---------- Received-setup durable completion ----------

    private static async Task EnsureReceivedSetupSchemaAsync(SqliteConnection conn)
    {
        // Runs the outbox writer's initialisation on the same connection before the saves table is
        // ensured.
        await LocalActionOutbox.InitializeWriterAsync(conn);
        // State may only be 'intent' or 'committed'. Each account and delivery pair has one row,
        // with its own copy, version and ack ids.
        await conn.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS ReceivedSetupSaves (
                AccountId TEXT NOT NULL, DeliveryId TEXT NOT NULL,
                LocalSavedCopyId TEXT NOT NULL UNIQUE, VersionId TEXT NOT NULL UNIQUE, AckId TEXT NOT NULL,
                ArtifactDigestSha256 TEXT NOT NULL, PreparedJson TEXT NOT NULL, PayloadDigestSha256 TEXT NOT NULL,
                ServiceOrigin TEXT NULL,
                State TEXT NOT NULL CHECK(State IN ('intent','committed')),
                PRIMARY KEY(AccountId, DeliveryId)
            );
            """);
        // Upgrades an already initialized table.
        var tx = conn.BeginTransaction();
        try
        {
            const string has = "SELECT COUNT(*) FROM pragma_table_info('ReceivedSetupSaves') WHERE name='ServiceOrigin';";
            if (await conn.ExecuteScalarAsync<long>(has, transaction: tx) == 0)
                await conn.ExecuteAsync("ALTER TABLE ReceivedSetupSaves ADD COLUMN ServiceOrigin TEXT NULL;", transaction: tx);
            await tx.CommitAsync();
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// SELECT * is mapped onto ReceivedSetupIntent by column name, and the result is null when
    /// there is no row. The optional transaction lets a caller read inside its own transaction.
    /// </summary>
    private static Task<ReceivedSetupIntent?> ReadReceivedIntentAsync(
        SqliteConnection conn, Guid accountId, Guid deliveryId,
        SqliteTransaction? tx = null) => conn.QuerySingleOrDefaultAsync<ReceivedSetupIntent>("""
        SELECT * FROM ReceivedSetupSaves WHERE AccountId=@AccountId AND DeliveryId=@DeliveryId;
        """, new { AccountId = accountId.ToString("D"), DeliveryId = deliveryId.ToString("D") }, tx);

    /// <summary>Lists the deliveries and publications this account has already saved.</summary>
    public async Task<SavedReceivedSetupKeys> SavedReceivedSetupKeysAsync(Guid accountId)
    {
        // An empty account returns None without opening the database.
        if (accountId == Guid.Empty) return SavedReceivedSetupKeys.None;
        await using var conn = Open();
        // Neither table is created here, so each set is read only if sqlite_master lists its
        // table. Before the first save of a kind, the set for that kind is empty.
        var tables = (await conn.QueryAsync<string>(
          "SELECT name FROM sqlite_master WHERE type='table' AND name IN ('ReceivedSetupSaves','ReceivedFriendsSetupSaves');"))
          .ToHashSet();
        var account = accountId.ToString("D");
        var deliveries = tables.Contains("ReceivedSetupSaves")
            ? (await conn.QueryAsync<string>(
                "SELECT DeliveryId FROM ReceivedSetupSaves WHERE AccountId=@account;",
                new { account })).Select(Guid.Parse).ToHashSet()
            : [];
        var publications = tables.Contains("ReceivedFriendsSetupSaves")
            ? (await conn.QueryAsync<string>(
                "SELECT PublicationId FROM ReceivedFriendsSetupSaves WHERE AccountId=@account;",
                new { account })).Select(Guid.Parse).ToHashSet()
            : [];
        return new SavedReceivedSetupKeys(deliveries, publications);
    }

    /// <summary>
    /// Records an intent for a validated received setup, publishes its files
    /// and completes the local saved copy.
    /// </summary>
    public async Task<ReceivedSetupCopy> CommitValidatedReceivedSetupAsync(
        Guid accountId, string receiverDisplay, Guid deliveryId, string artifactDigestSha256,
        ReadOnlyMemory<byte> originalArtifact, SetupPortablePayload validatedPayload, string? serviceOrigin = null, ConfirmedAuthor? author = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Received setup persistence currently requires Windows.");
        ArgumentNullException.ThrowIfNull(validatedPayload);
        // The origin is normalised before it is stored or compared, so the same service written in
        // two forms still matches an existing intent.
        if (serviceOrigin is not null)
            serviceOrigin = ApiServiceOrigin.Normalize(serviceOrigin);
        // The original artifact must be between 1 and 1,048,576 bytes (1024 * 1024), and the
        // digest follows the same lowercase-hex rule as for friends publications.
        if (accountId == Guid.Empty || deliveryId == Guid.Empty ||
            originalArtifact.Length == 0 || originalArtifact.Length > 1024 * 1024 ||
            artifactDigestSha256 is not { Length: 64 } || artifactDigestSha256
                .Any(static c => c is < '0' or > '9' and < 'a' or > 'f'))
            throw new ArgumentException("Invalid received setup identity, digest or size.");
        var original = originalArtifact.ToArray();
        // The digest is recomputed from the bytes themselves, so a claimed digest that does not
        // describe them throws before any database work.
        if (!string.Equals(Digest(original), artifactDigestSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The received setup digest does not match its original bytes.");
        var prepared = PrepareReceivedSetup(validatedPayload, receiverDisplay, author);

        await using var conn = Open();
        await EnsureReceivedSetupSchemaAsync(conn);
        ReceivedSetupIntent intent;
        // The existing intent is read and, if needed, a new one inserted in one transaction, so a
        // delivery ends up with a single intent row.
        await using (var tx = conn.BeginTransaction())
        {
            var existing = await ReadReceivedIntentAsync(conn, accountId, deliveryId, tx);
            if (existing is not null)
            {
                if (!string.Equals(existing.ArtifactDigestSha256, artifactDigestSha256, StringComparison.Ordinal))
                    throw new InvalidOperationException("This delivery already identifies different bytes.");
                // Origins must be equal as strings. A null stored origin with a non-null incoming
                // one throws, while two nulls pass.
                if (existing.ServiceOrigin != serviceOrigin)
                    throw new InvalidOperationException(
                        "This delivery is bound to a different or unknown service.");
                intent = existing;
            }
            else
            {
                // The prepared data is stored as JSON, and the digest of its serialized payload is
                // kept. Retries and recovery then publish exactly what this first attempt
                // recorded. Fresh GUIDs are assigned for the copy, the version and the ack.
                var preparedJson = JsonSerializer.Serialize(prepared, JsonOpts);
                intent = new ReceivedSetupIntent
                {
                    AccountId = accountId.ToString("D"), DeliveryId = deliveryId.ToString("D"),
                    LocalSavedCopyId = Guid.NewGuid().ToString("D"), VersionId = Guid.NewGuid().ToString("D"),
                    AckId = Guid.NewGuid().ToString("D"), ArtifactDigestSha256 = artifactDigestSha256,
                    PreparedJson = preparedJson, PayloadDigestSha256 =
                        Digest(SerializeReceivedPayload(prepared)), State = "intent",
                    ServiceOrigin = serviceOrigin
                };
                await conn.ExecuteAsync("""
                    INSERT INTO ReceivedSetupSaves
                      (AccountId, DeliveryId, LocalSavedCopyId, VersionId, AckId, ArtifactDigestSha256, PreparedJson, PayloadDigestSha256, State, ServiceOrigin)
                    VALUES (@AccountId, @DeliveryId, @LocalSavedCopyId, @VersionId, @AckId, @ArtifactDigestSha256, @PreparedJson, @PayloadDigestSha256, @State, @ServiceOrigin);
                    """, intent, tx);
            }
            await tx.CommitAsync();
        }

        // A delivery that is already committed returns its receipt without writing files again.
        if (intent.State == "committed") return Receipt(intent);

        // The prepared value is reloaded from the intent rather than taken from this call. A retry
        // then writes the payload its PayloadDigestSha256 was computed over, even if this call's
        // inputs would prepare differently.
        prepared = ReadPrepared(intent);
        // Both files are published with their expected digests before the commit step, so a crash
        // between the two phases leaves an intent that RecoverReceivedSetupsAsync can finish.
        PublishReceivedFile(ReceivedOriginalPath(intent), original, intent.ArtifactDigestSha256);
        PublishReceivedFile(ReceivedPayloadPath(intent), SerializeReceivedPayload(prepared),
            intent.PayloadDigestSha256);
        await CommitReceivedAsync(intent, conn);
        return Receipt(intent);
    }

    /// <summary>Commit intents whose verified payload files reached durable storage.</summary>
    public async Task<int> RecoverReceivedSetupsAsync(Guid accountId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (accountId == Guid.Empty) throw new ArgumentException("An account is required.", nameof(accountId));
        await using var conn = Open();
        await EnsureReceivedSetupSchemaAsync(conn);
        // Only uncommitted intents for this account are read, in insertion order by rowid.
        var intents = (await conn.QueryAsync<ReceivedSetupIntent>("""
            SELECT * FROM ReceivedSetupSaves WHERE AccountId=@AccountId AND State='intent' ORDER BY rowid;
            """, new { AccountId = accountId.ToString("D") })).ToList();
        int recovered = 0;
        foreach (var intent in intents)
        {
            // The result is discarded and the call serves only as a check. Any exception it throws
            // stops recovery for this intent and every later one.
            _ = ReadPrepared(intent);
            var originalPath = ReceivedOriginalPath(intent);
            var payloadPath = ReceivedPayloadPath(intent);
            // An intent missing either file is skipped. It stays 'intent' and is not counted.
            if (!File.Exists(originalPath) || !File.Exists(payloadPath)) continue;
            // Both files are verified against their stored digests before the intent is committed.
            VerifyReceivedFile(originalPath, intent.ArtifactDigestSha256);
            VerifyReceivedFile(payloadPath, intent.PayloadDigestSha256);
            await CommitReceivedAsync(intent, conn);
            recovered++;
        }
        // Returns how many intents were completed in this call: three pending intents with one
        // payload file missing give 2.
        return recovered;
    }

    /// <summary>
    /// Ensures the schema, which includes the outbox writer setup, then hands the entry and the
    /// server response to LocalActionOutbox and returns its result unchanged.
    /// </summary>
    public async Task<bool> CompleteReceivedSetupAcknowledgementAsync(
        LocalActionOutbox.SavedDeliveryAck entry, DeliverySavedAcknowledgementDto response)
    {
        await using var conn = Open();
        await EnsureReceivedSetupSchemaAsync(conn);
        return await LocalActionOutbox.CompleteSavedDeliveryAckAsync(conn, entry, response);
    }
}
