/*
 * Keeps saved lap copies in a local SQLite database, with each copy's artifact file stored in a
 * "saved-laps" folder beside that database. Each method opens its own connection and makes sure
 * the schema it needs exists before querying. Deletion commits a transaction that moves the
 * committed row into a tombstone table with file state 'pending', then tries to remove the
 * artifact file outside that transaction. Lookups return a record built from the row and its
 * metadata JSON, together with the artifact path and whether that file exists.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SeldeVel.Client.Services.Setups;

/// <summary>
/// Local storage for committed lap artifacts.
/// </summary>
public sealed partial class SetupLibraryStore : Services.Social.ISourceRemovalStore
{
    /// <summary>Origin of a saved lap copy.</summary>
    public enum SavedLapOrigin { Delivery, Friends }

    /// <summary>Fetches the saved lap deliveries ack delivery.</summary>
    public async Task<IReadOnlyList<SeldeVel.Shared.LocalApp.LocalActionOutbox.SavedDeliveryAck>> GetSavedLapDeliveryAcksAsync(
        Guid accountId, int maxCount, string serviceOrigin) {
        // This ensures the received-setup schema, not the saved-lap one, before handing the open
        // connection to the outbox listing.
        await using SqliteConnection connection = Open();
        await EnsureReceivedSetupSchemaAsync(connection);
        return await SeldeVel.Shared.LocalApp.LocalActionOutbox.ListSavedDeliveryAcksAsync(connection, accountId, maxCount, serviceOrigin);
    }

    /// <summary>Tombstones and deletes a saved lap copy.</summary>
    public async Task<SavedLapDeletion?> DeleteSavedLapAsync(Guid accountId, Guid localSavedCopyId) {
        // The platform check runs before any argument check or database work.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Both ids must be non-empty; Guid.Empty for either fails here, before the database is
        // opened.
        if (accountId == Guid.Empty || localSavedCopyId == Guid.Empty) throw new ArgumentException("A copy of this account is required.");
        await using SqliteConnection connection = Open();
        await EnsureSavedLapSchemaAsync(connection);
        // The artifact path follows from the database location: the copy id in "D" format plus
        // ".mpwlap", inside "saved-laps" next to the database file.
        string artifactRoot = Path.Combine(Path.GetDirectoryName(_dbPath)!, "saved-laps");
        string artifactPath = Path.Combine(artifactRoot, $"{localSavedCopyId:D}.mpwlap");
        await using (SqliteTransaction transaction = connection.BeginTransaction()) {
            SavedLapRow? row = await connection.QuerySingleOrDefaultAsync<SavedLapRow>(
                "SELECT * FROM SavedLapCopies WHERE AccountId=@a AND LocalSavedCopyId=@c AND State='committed';",
                new { a = accountId.ToString("D"), c = localSavedCopyId.ToString("D") }, transaction);
            // With no committed row, a tombstone still counts as known: null is returned only when
            // neither exists. Otherwise a repeated delete falls through and retries removing the
            // file.
            if (row is null) {
                long tombstones = await connection.ExecuteScalarAsync<long>(
                    "SELECT COUNT(*) FROM SavedLapTombstones WHERE AccountId=@a AND LocalSavedCopyId=@c;",
                    new { a = accountId.ToString("D"), c = localSavedCopyId.ToString("D") }, transaction);
                await transaction.CommitAsync();
                if (tombstones == 0) return null;
            }
            else {
                // Metadata may deserialize to null, and the tombstone then records Guid.Empty as
                // the publication id.
                SavedLapMeta? meta = JsonSerializer.Deserialize<SavedLapMeta>(row.MetaJson, JsonOpts);
                // The tombstone insert and the row delete share one transaction, so both take
                // effect or neither does.
                await connection.ExecuteAsync(
                    "INSERT INTO SavedLapTombstones(AccountId,LocalSavedCopyId,Origin,SourceId,PublicationId,ArtifactDigestSha256,ActionId,DeletedAtUtc,FileState)\r\n                    VALUES(@AccountId,@LocalSavedCopyId,@Origin,@SourceId,@PublicationId,@ArtifactDigestSha256,@ActionId,@DeletedAtUtc,'pending');",
                    new { row.AccountId, row.LocalSavedCopyId, row.Origin, row.SourceId, PublicationId = (meta?.PublicationId ?? Guid.Empty).ToString("D"), row.ArtifactDigestSha256, row.ActionId, DeletedAtUtc = DateTimeOffset.UtcNow.ToString("O") },
                    transaction);
                await connection.ExecuteAsync("DELETE FROM SavedLapCopies WHERE AccountId=@AccountId AND LocalSavedCopyId=@LocalSavedCopyId;", new { row.AccountId, row.LocalSavedCopyId }, transaction);
                await transaction.CommitAsync();
            }
        }
        // File removal runs after the commit, so the row stays deleted whatever happens to the
        // file.
        bool fileDeleted = await TryRemoveSavedLapFileAsync(connection, accountId, localSavedCopyId, artifactPath);
        // Whenever this line is reached, the first value is true and the second is true only if
        // the file was not removed.
        return new SavedLapDeletion(true, !fileDeleted);
    }

    /// <summary>Fetches a committed saved lap copy together with its artifact path.</summary>
    public async Task<(SavedLapRecord Record, string Path)?> GetSavedLapAsync(Guid accountId, Guid localSavedCopyId) {
        await using SqliteConnection connection = Open();
        await EnsureSavedLapSchemaAsync(connection);
        SavedLapRow? row = await connection.QuerySingleOrDefaultAsync<SavedLapRow>(
            "SELECT * FROM SavedLapCopies WHERE AccountId=@a AND LocalSavedCopyId=@c AND State='committed';",
            new { a = accountId.ToString("D"), c = localSavedCopyId.ToString("D") });
        // A missing committed row, or metadata that deserializes to null, gives null rather than a
        // partial record.
        if (row is null) return null;
        SavedLapMeta? meta = JsonSerializer.Deserialize<SavedLapMeta>(row.MetaJson, JsonOpts);
        if (meta is null) return null;
        string path = SavedLapPath(row);
        // Guid.Parse, Enum.Parse and DateTimeOffset.Parse throw on malformed stored values. A
        // record whose artifact file is missing is still returned, with File.Exists reporting
        // false.
        return (new SavedLapRecord(Guid.Parse(row.LocalSavedCopyId), Enum.Parse<SavedLapOrigin>(row.Origin), meta,
            row.ArtifactDigestSha256, DateTimeOffset.Parse(row.SavedAtUtc, CultureInfo.InvariantCulture), File.Exists(path)), path);
    }

}
