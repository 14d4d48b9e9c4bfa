/*
 * Keeps two per-account SQLite outbox tables: one for saved-delivery acknowledgements and one for
 * general operations grouped by kind. InitializeWriterAsync must run first on an open connection.
 * It forces synchronous=FULL, creates the tables and index, and adds the ServiceOrigin column to
 * an older ack table. Enqueue methods insert inside the caller's transaction and then re-read the
 * row, so repeating an identical entry does nothing but a different entry under the same key
 * throws. List methods return a bounded batch in rowid order, and Complete methods delete a row
 * only when it matches the listed entry field for field.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.LocalApp;

/// <summary>Durable account-scoped mutations that a valid local identity can drain asynchronously.</summary>
public static class LocalActionOutbox
{
    /// <summary>Prepares the single cache writer.</summary>
    public static async Task InitializeWriterAsync(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (connection.State != ConnectionState.Open)
        {
            throw new InvalidOperationException("The database connection must already be open.");
        }

        await connection.ExecuteAsync("PRAGMA synchronous=FULL;");
        if (await connection.ExecuteScalarAsync<long>("PRAGMA synchronous;") != 2)
        {
            throw new InvalidOperationException("The writer requires SQLite synchronous=FULL.");
        }

        // IF NOT EXISTS lets this run on every start. The ack key allows one ack per delivery per
        // account, and UNIQUE(AccountId, AckId) stops one ack id from serving two deliveries. The
        // CHECK constraints make the database itself reject invalid JSON or a digest that is not
        // 64 lowercase hex characters. The index covers the account, origin and kind columns that
        // ListOperationsAsync filters on.
        await connection.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS LocalSavedDeliveryAckOutbox (
                AccountId TEXT NOT NULL,
                DeliveryId TEXT NOT NULL,
                AckId TEXT NOT NULL,
                LocalSavedCopyId TEXT NOT NULL,
                DigestSha256 TEXT NOT NULL,
                ServiceOrigin TEXT NULL,
                PRIMARY KEY (AccountId, DeliveryId),
                UNIQUE (AccountId, AckId)
            );
            CREATE TABLE IF NOT EXISTS LocalOperationOutbox (
                AccountId TEXT NOT NULL,
                OperationId TEXT NOT NULL,
                OperationKind TEXT NOT NULL,
                ResourceId TEXT NOT NULL,
                PayloadJson TEXT NOT NULL CHECK(json_valid(PayloadJson)),
                PayloadDigestSha256 TEXT NOT NULL CHECK(length(PayloadDigestSha256)=64 AND PayloadDigestSha256 NOT GLOB '*[^0-9a-f]*'),
                ServiceOrigin TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                PRIMARY KEY(AccountId,OperationKind,OperationId)
            );
            CREATE INDEX IF NOT EXISTS IX_LocalOperationOutbox_Drain
              ON LocalOperationOutbox(AccountId,ServiceOrigin,OperationKind);
            """);
        await using var tx = connection.BeginTransaction();
        if (await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM pragma_table_info('LocalSavedDeliveryAckOutbox') WHERE name='ServiceOrigin';",
            transaction: tx) == 0)
        {
            await connection.ExecuteAsync(
                "ALTER TABLE LocalSavedDeliveryAckOutbox ADD COLUMN ServiceOrigin TEXT NULL;", transaction: tx);
        }

        await tx.CommitAsync();
    }

    /// <summary>A queued saved-delivery acknowledgement for one account.</summary>
    public sealed record SavedDeliveryAck(
        Guid AccountId,
        Guid DeliveryId,
        DeliverySavedAcknowledgementRequest Request,
        string? ServiceOrigin = null);

    /// <summary>Enqueues a saved-delivery acknowledgement inside the caller's transaction.</summary>
    public static async Task EnqueueSavedDeliveryAckAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SavedDeliveryAck entry)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(entry.Request);
        // The transaction must belong to this connection so the insert joins the caller's unit of
        // work. The digest must be exactly 64 lowercase hex characters; an uppercase "A" fails.
        // Later queries compare the digest as text, so a different case would never match.
        if (!ReferenceEquals(transaction.Connection, connection) || entry.AccountId == Guid.Empty
            || entry.DeliveryId == Guid.Empty || entry.Request.AckId == Guid.Empty
            || entry.Request.LocalSavedCopyId == Guid.Empty
            || entry.Request.DigestSha256 is not { Length: 64 } digest
            || digest.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new ArgumentException("Invalid acknowledgement or transaction.", nameof(entry));
        }
        // A non-canonical origin is rejected, not normalized, so the stored text equals what the
        // caller holds and can later pass to CompleteSavedDeliveryAckAsync.
        if (entry.ServiceOrigin is not null
            && ApiServiceOrigin.Normalize(entry.ServiceOrigin) != entry.ServiceOrigin)
        {
            throw new ArgumentException("The service origin must be canonical.", nameof(entry));
        }

        if (await connection.ExecuteScalarAsync<long>("PRAGMA synchronous;", transaction: transaction) != 2)
        {
            throw new InvalidOperationException("The writer requires SQLite synchronous=FULL.");
        }

        // Guids are stored in "D" form, so every query that formats them the same way compares
        // equal text.
        var values = new
        {
            AccountId = entry.AccountId.ToString("D"),
            DeliveryId = entry.DeliveryId.ToString("D"),
            AckId = entry.Request.AckId.ToString("D"),
            LocalSavedCopyId = entry.Request.LocalSavedCopyId.ToString("D"),
            DigestSha256 = entry.Request.DigestSha256,
            ServiceOrigin = entry.ServiceOrigin
        };
        // On a duplicate (AccountId, DeliveryId) the insert is skipped. A clash only on
        // UNIQUE(AccountId, AckId) is not covered by this ON CONFLICT target, so SQLite raises an
        // error instead.
        await connection.ExecuteAsync("""
            INSERT INTO LocalSavedDeliveryAckOutbox (AccountId, DeliveryId, AckId, LocalSavedCopyId, DigestSha256, ServiceOrigin)
            VALUES (@AccountId, @DeliveryId, @AckId, @LocalSavedCopyId, @DigestSha256, @ServiceOrigin)
            ON CONFLICT(AccountId, DeliveryId) DO NOTHING;
            """, values, transaction: transaction);

        // Exactly one row must now match every field. A count of 1 means a new row or an identical
        // existing one. A count of 0 means an existing row for this delivery differs, for example
        // in AckId, and the method throws without rolling back the caller's transaction. "IS" lets
        // a NULL origin match NULL.
        if (await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM LocalSavedDeliveryAckOutbox
            WHERE AccountId=@AccountId AND DeliveryId=@DeliveryId AND AckId=@AckId
              AND LocalSavedCopyId=@LocalSavedCopyId AND DigestSha256=@DigestSha256 AND ServiceOrigin IS @ServiceOrigin;
            """, values, transaction: transaction) != 1)
        {
            throw new InvalidOperationException("Delivery acknowledgement identity conflicts with the existing entry.");
        }
    }

    /// <summary>Returns a bounded, rowid-ordered drain stream for one account.</summary>
    public static async Task<IReadOnlyList<SavedDeliveryAck>> ListSavedDeliveryAcksAsync(
        SqliteConnection connection,
        Guid accountId,
        int maxCount = 64,
        string? serviceOrigin = null)
    {
        if (accountId == Guid.Empty) throw new ArgumentException("An account is required.", nameof(accountId));
        // Batches hold 1 to 256 rows. A given origin is normalized so it equals the canonical
        // stored text. With a null filter, rows of every origin are returned, including rows with
        // no origin. With a non-null filter, rows with a NULL origin are excluded, because NULL =
        // value is not true.
        if (maxCount < 1 || maxCount > 256) throw new ArgumentOutOfRangeException(nameof(maxCount));
        if (serviceOrigin is not null) serviceOrigin = ApiServiceOrigin.Normalize(serviceOrigin);

        // The rowid order gives each drain a stable order. Completed rows are deleted, so the next
        // call moves on to later entries.
        var rows = await connection.QueryAsync<(
            string DeliveryId, string AckId, string LocalSavedCopyId, string DigestSha256, string? ServiceOrigin)>("""
            SELECT DeliveryId, AckId, LocalSavedCopyId, DigestSha256, ServiceOrigin FROM LocalSavedDeliveryAckOutbox
            WHERE AccountId=@AccountId AND (@ServiceOrigin IS NULL OR ServiceOrigin=@ServiceOrigin)
            ORDER BY rowid LIMIT @MaxCount;
            """, new
        {
            AccountId = accountId.ToString("D"),
            ServiceOrigin = serviceOrigin,
            MaxCount = maxCount
        });

        // AccountId comes from the parameter, because the query already filters on it. Guid.Parse
        // throws if stored text is malformed.
        return rows.Select(row => new SavedDeliveryAck(accountId, Guid.Parse(row.DeliveryId),
            new DeliverySavedAcknowledgementRequest
            {
                AckId = Guid.Parse(row.AckId),
                LocalSavedCopyId = Guid.Parse(row.LocalSavedCopyId),
                DigestSha256 = row.DigestSha256
            }, row.ServiceOrigin)).ToList();
    }

    /// <summary>Deletes the queued edge only if it is identical to the completed entry.</summary>
    public static async Task<bool> CompleteSavedDeliveryAckAsync(
        SqliteConnection connection,
        SavedDeliveryAck entry,
        DeliverySavedAcknowledgementDto response)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(response);
        // A response for another delivery, or a state other than Saved, Expired or Revoked, leaves
        // the row queued and returns false, so a later drain retries it.
        if (response.DeliveryId != entry.DeliveryId || response.State
            is not (PersonalDeliveryState.Saved or PersonalDeliveryState.Expired or PersonalDeliveryState.Revoked))
        {
            return false;
        }

        if (await connection.ExecuteScalarAsync<long>("PRAGMA synchronous;") != 2)
        {
            throw new InvalidOperationException("The writer requires SQLite synchronous=FULL.");
        }

        // Every column must match, including a NULL origin through "IS". The result is true only
        // when exactly one row was deleted; a second completion finds nothing and returns false.
        // This runs without a transaction.
        return await connection.ExecuteAsync("""
            DELETE FROM LocalSavedDeliveryAckOutbox WHERE AccountId=@AccountId AND DeliveryId=@DeliveryId AND AckId=@AckId
              AND LocalSavedCopyId=@LocalSavedCopyId AND DigestSha256=@DigestSha256 AND ServiceOrigin IS @ServiceOrigin;
            """, new
        {
            AccountId = entry.AccountId.ToString("D"),
            DeliveryId = entry.DeliveryId.ToString("D"),
            AckId = entry.Request.AckId.ToString("D"),
            LocalSavedCopyId = entry.Request.LocalSavedCopyId.ToString("D"),
            entry.Request.DigestSha256,
            entry.ServiceOrigin
        }) == 1;
    }

    /// <summary>A bounded, explicit account-scoped mutation.</summary>
    public sealed record PendingOperation(
        Guid AccountId,
        Guid OperationId,
        string OperationKind,
        string ResourceId,
        string PayloadJson,
        string PayloadDigestSha256,
        string? ServiceOrigin,
        DateTimeOffset CreatedAtUtc)
    {
        /// <summary>Creates an entry whose digest covers the exact canonical request JSON.</summary>
        public static PendingOperation Create(
            Guid accountId,
            Guid operationId,
            string operationKind,
            string resourceId,
            string payloadJson,
            string? serviceOrigin,
            DateTimeOffset createdAtUtc)
        {
            // The digest is lowercase hex SHA-256 of the payload's UTF-8 bytes, the same form that
            // ValidateOperation recomputes. The time is shifted to offset zero so equal instants
            // produce identical stored text.
            serviceOrigin = serviceOrigin is null ? null : ApiServiceOrigin.Normalize(serviceOrigin);
            var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson))).ToLowerInvariant();
            return new PendingOperation(accountId, operationId, operationKind, resourceId, payloadJson, digest,
                serviceOrigin, createdAtUtc.ToUniversalTime());
        }
    }

    /// <summary>Enqueues exactly one operation of a given kind.</summary>
    public static async Task EnqueueOperationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PendingOperation entry)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(entry);
        // ValidateOperation also checks synchronous=FULL on this transaction.
        ValidateOperation(connection, transaction, entry);
        var values = OperationValues(entry);
        // Only the primary key can conflict here. An existing row with the same account, kind and
        // id is kept, and the check below decides whether it matches.
        await connection.ExecuteAsync("""
            INSERT INTO LocalOperationOutbox(AccountId,OperationId,OperationKind,ResourceId,PayloadJson,PayloadDigestSha256,ServiceOrigin,CreatedAtUtc)
            VALUES(@AccountId,@OperationId,@OperationKind,@ResourceId,@PayloadJson,@PayloadDigestSha256,@ServiceOrigin,@CreatedAtUtc)
            ON CONFLICT(AccountId,OperationKind,OperationId) DO NOTHING;
            """, values, transaction: transaction);
        // All fields must match, including CreatedAtUtc. A retry with a newly taken timestamp
        // counts 0 and throws, so it must reuse the original entry. The same OperationId under two
        // kinds makes two separate rows.
        if (await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM LocalOperationOutbox WHERE AccountId=@AccountId AND OperationId=@OperationId
              AND OperationKind=@OperationKind AND ResourceId=@ResourceId AND PayloadJson=@PayloadJson
              AND PayloadDigestSha256=@PayloadDigestSha256 AND ServiceOrigin IS @ServiceOrigin AND CreatedAtUtc=@CreatedAtUtc;
            """, values, transaction: transaction) != 1)
        {
            throw new InvalidOperationException("Local operation identity conflicts with the existing entry.");
        }
    }

    /// <summary>Lists one operation kind for an account, bounded and in insertion order.</summary>
    public static async Task<IReadOnlyList<PendingOperation>> ListOperationsAsync(
        SqliteConnection connection,
        Guid accountId,
        string operationKind,
        int maxCount = 64,
        string? serviceOrigin = null)
    {
        if (accountId == Guid.Empty) throw new ArgumentException("An account is required.", nameof(accountId));
        // The kind is checked before the query and is reused unchanged in every returned entry.
        ValidateOperationKind(operationKind);
        if (maxCount < 1 || maxCount > 256) throw new ArgumentOutOfRangeException(nameof(maxCount));
        if (serviceOrigin is not null) serviceOrigin = ApiServiceOrigin.Normalize(serviceOrigin);

        var rows = await connection.QueryAsync<(
            string OperationId, string ResourceId, string PayloadJson, string Digest, string? ServiceOrigin,
            string CreatedAtUtc)>("""
            SELECT OperationId,ResourceId,PayloadJson,PayloadDigestSha256,ServiceOrigin,CreatedAtUtc FROM LocalOperationOutbox
            WHERE AccountId=@AccountId AND OperationKind=@OperationKind AND (@ServiceOrigin IS NULL OR ServiceOrigin=@ServiceOrigin)
            ORDER BY rowid LIMIT @MaxCount;
            """, new
        {
            AccountId = accountId.ToString("D"),
            OperationKind = operationKind,
            ServiceOrigin = serviceOrigin,
            MaxCount = maxCount
        });
        // CreatedAtUtc is parsed from the "O" text written by OperationValues. That form keeps
        // full tick precision, so formatting it again in CompleteOperationAsync reproduces the
        // stored text and the delete can match.
        return rows.Select(row => new PendingOperation(accountId, Guid.Parse(row.OperationId), operationKind,
            row.ResourceId, row.PayloadJson, row.Digest, row.ServiceOrigin,
            DateTimeOffset.Parse(row.CreatedAtUtc))).ToList();
    }

    /// <summary>Deletes the entry only when the exact original content is still there.</summary>
    public static async Task<bool> CompleteOperationAsync(SqliteConnection connection, PendingOperation entry)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(entry);
        if (await connection.ExecuteScalarAsync<long>("PRAGMA synchronous;") != 2)
        {
            throw new InvalidOperationException("The writer requires SQLite synchronous=FULL.");
        }

        // This returns false when the row is already gone or differs in any column from the entry.
        return await connection.ExecuteAsync("""
            DELETE FROM LocalOperationOutbox WHERE AccountId=@AccountId AND OperationId=@OperationId AND OperationKind=@OperationKind
              AND ResourceId=@ResourceId AND PayloadJson=@PayloadJson AND PayloadDigestSha256=@PayloadDigestSha256
              AND ServiceOrigin IS @ServiceOrigin AND CreatedAtUtc=@CreatedAtUtc;
            """, OperationValues(entry)) == 1;
    }

    private static void ValidateOperation(SqliteConnection connection, SqliteTransaction transaction,
        PendingOperation entry)
    {
        // ResourceId must be non-blank and at most 128 characters. The payload may be at most
        // 32768 UTF-16 characters; Length counts chars, not bytes.
        if (!ReferenceEquals(transaction.Connection, connection) || entry.AccountId == Guid.Empty
            || entry.OperationId == Guid.Empty || string.IsNullOrWhiteSpace(entry.ResourceId)
            || entry.ResourceId.Length > 128 || entry.PayloadJson.Length > 32768)
        {
            throw new ArgumentException("Invalid local operation or transaction.", nameof(entry));
        }

        ValidateOperationKind(entry.OperationKind);
        if (entry.ServiceOrigin is not null
            && ApiServiceOrigin.Normalize(entry.ServiceOrigin) != entry.ServiceOrigin)
        {
            throw new ArgumentException("The service origin must be canonical.", nameof(entry));
        }
        // Parsing rejects non-JSON with an ArgumentException before the insert reaches the
        // json_valid CHECK. The document is disposed at once.
        try
        {
            using var json = JsonDocument.Parse(entry.PayloadJson);
        }
        catch (JsonException)
        {
            throw new ArgumentException("Operation payload must be JSON.", nameof(entry));
        }

        // The digest is recomputed so a record built without Create, or altered with "with" after
        // Create, cannot carry a digest that does not match its payload.
        var computed = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(entry.PayloadJson))).ToLowerInvariant();
        if (computed != entry.PayloadDigestSha256)
        {
            throw new ArgumentException("Operation payload digest does not match.", nameof(entry));
        }

        // The synchronous query is used because this helper is not async.
        if (connection.ExecuteScalar<long>("PRAGMA synchronous;", transaction: transaction) != 2)
        {
            throw new InvalidOperationException("The writer requires SQLite synchronous=FULL.");
        }
    }

    private static void ValidateOperationKind(string value)
    {
        // A kind has 1 to 64 characters, each a lowercase letter, a digit, '-', '.' or '_'.
        // "a.b-c_1" passes; "A" or a space fails.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64
            || value.Any(c => c is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.' or '_')))
        {
            throw new ArgumentException("Operation kind is invalid.", nameof(value));
        }
    }

    /// <summary>
    /// Enqueue, its check and CompleteOperationAsync all use these text forms. Changing any format
    /// here would stop completes from matching rows written with the old form.
    /// </summary>
    private static object OperationValues(PendingOperation entry) => new
    {
        AccountId = entry.AccountId.ToString("D"),
        OperationId = entry.OperationId.ToString("D"),
        OperationKind = entry.OperationKind,
        ResourceId = entry.ResourceId,
        PayloadJson = entry.PayloadJson,
        PayloadDigestSha256 = entry.PayloadDigestSha256,
        ServiceOrigin = entry.ServiceOrigin,
        CreatedAtUtc = entry.CreatedAtUtc.ToUniversalTime().ToString("O")
    };
}
