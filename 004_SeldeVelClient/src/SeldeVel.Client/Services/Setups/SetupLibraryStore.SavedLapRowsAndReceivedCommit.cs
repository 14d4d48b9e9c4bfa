/*
 * Commits a received setup delivery into the local library inside one SQLite transaction, after
 * opening the original and payload files through a digest-verifying helper. The commit rereads the
 * stored intent under that transaction and returns early if it is already committed. It rejects
 * the intent if any recorded field differs from the caller's copy. Otherwise it inserts the setup
 * row, its first version and tags, queues a saved-delivery acknowledgement and marks the intent
 * committed, so all these writes land together or not at all. Nested types give the shapes of
 * saved lap rows, deletion outcomes and tombstones.
 */
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;
using System.Text.Json;
using System.Linq;
namespace SeldeVel.Client.Services.Setups;
public sealed partial class SetupLibraryStore : ISourceRemovalStore
{
    /// <summary>
    /// Every column is held as a string, so ids and timestamps need parsing; AckId, ServiceOrigin
    /// and ActionId have no initializer and default to null, unlike the rest.
    /// </summary>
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
        // Both files are opened before the transaction begins, and the using declarations keep
        // them open until the method returns.
        using var original = OpenVerifiedReceivedFile(
            ReceivedOriginalPath(intent),
            intent.ArtifactDigestSha256);
        using var payload = OpenVerifiedReceivedFile(
            ReceivedPayloadPath(intent),
            intent.PayloadDigestSha256);
        var prepared = ReadPrepared(intent);
        await using var transaction = conn.BeginTransaction();
        // The intent is read through the transaction, so the state check and the final update work
        // on the same view of the row.
        var current = await ReadReceivedIntentAsync(
            conn,
            Guid.Parse(intent.AccountId),
            Guid.Parse(intent.DeliveryId),
            transaction)
            ?? throw new InvalidDataException("Missing received setup intent.");
        // A repeated call for a committed delivery commits an empty transaction and returns, so
        // the setup is not inserted twice.
        if (current.State == "committed")
        {
            await transaction.CommitAsync();
            return;
        }
        // Any mismatch, such as a different AckId, throws before any insert; disposing the
        // uncommitted transaction then discards it.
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
        // The first version is numbered 1, and its file name is the version id followed by
        // ".json".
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
        // Queuing the acknowledgement in the same transaction means it is stored exactly when the
        // setup rows are.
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
        // Dapper binds @AccountId and @DeliveryId from the intent's properties; the State='intent'
        // condition touches only pending rows, and PreparedJson is cleared once it has been
        // applied.
        await conn.ExecuteAsync(
            "UPDATE ReceivedSetupSaves SET State='committed', PreparedJson='' WHERE AccountId=@AccountId AND DeliveryId=@DeliveryId AND State='intent';",
            intent,
            transaction);
        await transaction.CommitAsync();
    }
}
