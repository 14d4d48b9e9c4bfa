using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.Contracts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Setups.Formatting;
using System.Text.Json;
using System.Linq;
namespace SeldeVel.Client.Services.Setups;
public sealed partial class SetupLibraryStore : ISourceRemovalStore
{
    public sealed record SavedLapRecord(
        Guid LocalSavedCopyId,
        SavedLapOrigin Origin,
        SavedLapMeta Meta,
        string ArtifactDigestSha256,
        DateTimeOffset SavedAtUtc,
        bool FileAvailable);

    private sealed class SavedLapRow
    {
        public string AckId { get; set; }
        public string ServiceOrigin { get; set; }
        public string ActionId { get; set; }
        public string AccountId { get; set; } = "";
        public string Origin { get; set; } = "";
        public string SourceId { get; set; } = "";
        public string LocalSavedCopyId { get; set; } = "";
        public string ArtifactDigestSha256 { get; set; } = "";
        public string MetaJson { get; set; } = "";
        public string SavedAtUtc { get; set; } = "";
        public string State { get; set; } = "";
    }

    public sealed record SavedLapDeletion(bool Deleted, bool CleanupPending);

    public sealed record SavedLapTombstone(
        Guid LocalSavedCopyId,
        SavedLapOrigin Origin,
        Guid SourceId,
        Guid PublicationId,
        string ArtifactDigestSha256,
        Guid? ActionId,
        DateTimeOffset DeletedAtUtc,
        bool FilePending);

    public sealed class SavedLapDeletedException : InvalidOperationException
    {
        public SavedLapDeletedException()
            : base("This save command was already deleted.")
        {
        }
    }

    private async Task CommitReceivedAsync(
        ReceivedSetupIntent intent,
        SqliteConnection conn)
    {
        using var original = OpenVerifiedReceivedFile(
            ReceivedOriginalPath(intent),
            intent.ArtifactDigestSha256);
        using var payload = OpenVerifiedReceivedFile(
            ReceivedPayloadPath(intent),
            intent.PayloadDigestSha256);
        var prepared = ReadPrepared(intent);
        await using var transaction = conn.BeginTransaction();
        var current = await ReadReceivedIntentAsync(
            conn,
            Guid.Parse(intent.AccountId),
            Guid.Parse(intent.DeliveryId),
            transaction)
            ?? throw new InvalidDataException("Missing received setup intent.");
        if (current.State == "committed")
        {
            await transaction.CommitAsync();
            return;
        }
        if (current.AckId != intent.AckId ||
            current.LocalSavedCopyId != intent.LocalSavedCopyId ||
            current.VersionId != intent.VersionId ||
            current.ArtifactDigestSha256 != intent.ArtifactDigestSha256 ||
            current.PayloadDigestSha256 != intent.PayloadDigestSha256 ||
            current.PreparedJson != intent.PreparedJson ||
            current.ServiceOrigin != intent.ServiceOrigin)
        {
            throw new InvalidDataException("The received setup intent changed.");
        }
        var localId = Guid.Parse(intent.LocalSavedCopyId);
        var versionId = Guid.Parse(intent.VersionId);
        InsertSetupRow(
            conn,
            transaction,
            localId,
            versionId,
            prepared.SimulatorId,
            prepared.CarId,
            prepared.TrackId,
            prepared.Name,
            intent.AccountId,
            prepared.ReceiverDisplay,
            prepared.CreatedAtUtc,
            null);
        InsertVersion(
            conn,
            transaction,
            versionId,
            localId,
            1,
            prepared.Name,
            prepared.Note,
            prepared.AuthorId,
            prepared.AuthorDisplay,
            prepared.CreatedAtUtc,
            SetupContentHasher.Compute(prepared.Snapshot, prepared.RawText),
            null,
            false,
            $"{versionId.ToString()}.json");
        foreach (var tag in prepared.Tags)
        {
            InsertTag(conn, transaction, versionId, tag);
        }
        await LocalActionOutbox.EnqueueSavedDeliveryAckAsync(
            conn,
            transaction,
            new LocalActionOutbox.SavedDeliveryAck(
                Guid.Parse(intent.AccountId),
                Guid.Parse(intent.DeliveryId),
                new DeliverySavedAcknowledgementRequest
                {
                    AckId = Guid.Parse(intent.AckId),
                    LocalSavedCopyId = localId,
                    DigestSha256 = intent.ArtifactDigestSha256
                },
                intent.ServiceOrigin));
        await conn.ExecuteAsync(
            "UPDATE ReceivedSetupSaves SET State='committed', PreparedJson='' WHERE AccountId=@AccountId AND DeliveryId=@DeliveryId AND State='intent';",
            intent,
            transaction);
        await transaction.CommitAsync();
    }

    public async Task<SavedLapDeletion> DeleteSavedCopyAsync(
        Guid accountId,
        Guid localSavedCopyId)
    {
        await using var conn = CreateConnection();
        await conn.OpenAsync();
        string? cleanupDigest = null;
        SavedLapDeletion result;
        await using (var transaction = conn.BeginTransaction())
        {
            result = new SavedLapDeletion(false, false);
            var row = await conn.QuerySingleOrDefaultAsync<SavedLapRow>(@"
SELECT AccountId,Origin,SourceId,LocalSavedCopyId,ArtifactDigestSha256,MetaJson,SavedAtUtc,State,ActionId,AckId,ServiceOrigin
FROM SavedLapSaves
WHERE AccountId=@AccountId AND LocalSavedCopyId=@LocalSavedCopyId;",
                new { AccountId = accountId, LocalSavedCopyId = localSavedCopyId },
                transaction);
            if (row is null)
            {
                await transaction.RollbackAsync();
                return result;
            }
            if (row.State == "pending")
            {
                throw new SavedLapDeletedException();
            }
            var publication = row.Origin == nameof(SavedLapOrigin.Received)
                ? Guid.Parse(row.AckId)
                : Guid.Parse(row.SourceId);
            var deletedAt = DateTimeOffset.UtcNow;
            await conn.ExecuteAsync(@"
DELETE FROM SavedLapSaves WHERE AccountId=@AccountId AND LocalSavedCopyId=@LocalSavedCopyId;
DELETE FROM SavedLapByCarTrack WHERE AccountId=@AccountId AND LocalSavedCopyId=@LocalSavedCopyId;
DELETE FROM SavedLapBySensitivity WHERE AccountId=@AccountId AND LocalSavedCopyId=@LocalSavedCopyId;
INSERT INTO SavedLapTombstones(
  LocalSavedCopyId,AccountId,Origin,PublicationId,ArtifactDigestSha256,
  ActionId,AckId,ServiceOrigin,DeletedAtUtc,CleanupPending)
VALUES(
  @LocalSavedCopyId,@AccountId,@Origin,@PublicationId,@ArtifactDigestSha256,
  @ActionId,@AckId,@ServiceOrigin,@DeletedAtUtc,0);",
                new
                {
                    LocalSavedCopyId = localSavedCopyId,
                    AccountId = accountId,
                    Origin = row.Origin,
                    PublicationId = publication,
                    row.ArtifactDigestSha256,
                    row.ActionId,
                    row.AckId,
                    row.ServiceOrigin,
                    DeletedAtUtc = deletedAt
                },
                transaction);
            long count;
            if (row.Origin == nameof(SavedLapOrigin.Received))
            {
                await conn.ExecuteAsync(@"
DELETE FROM ReceivedSetupSaves
WHERE AccountId=@AccountId AND AckId=@AckId;
DELETE FROM LocalActionOutbox
WHERE ActionKind='saved-delivery-ack' AND ActionId=@AckId;",
                    new { AccountId = accountId, AckId = publication },
                    transaction);
                count = await conn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(1) FROM SavedLapSaves WHERE ArtifactDigestSha256=@Digest;",
                    new { Digest = row.ArtifactDigestSha256 },
                    transaction);
            }
            else
            {
                await conn.ExecuteAsync(@"
UPDATE SavedLapShares SET SourceDeleted=1,SavedCopyDeletedAtUtc=@DeletedAtUtc
WHERE AccountId=@AccountId AND ShareId=@ShareId;
DELETE FROM LocalActionOutbox
WHERE ActionKind='share-from-save' AND AccountId=@AccountId AND ActionId=@ShareId;",
                    new { AccountId = accountId, ShareId = publication, DeletedAtUtc = deletedAt },
                    transaction);
                count = await conn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(1) FROM SavedLapSaves WHERE SourceId=@SourceId;",
                    new { SourceId = row.SourceId },
                    transaction);
            }
            await transaction.CommitAsync();
            result = new SavedLapDeletion(true, count == 0);
            cleanupDigest = row.ArtifactDigestSha256;
        }
        if (result.Deleted && result.CleanupPending)
        {
            DeleteSavedLapFile(cleanupDigest);
        }
        return result;
    }
}
