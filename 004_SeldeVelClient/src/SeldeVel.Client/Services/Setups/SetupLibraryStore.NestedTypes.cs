/*
 * Declares the value types that the setup library store passes to callers, along with the private
 * shapes it stores as rows and JSON. The public records describe received setup copies, saved laps
 * and the keys of saved received items. The private classes hold a received-setup intent and the
 * prepared setup serialized inside it.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Dapper;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Setups;

public sealed partial class SetupLibraryStore : ISourceRemovalStore
{
    public sealed partial record ReceivedSetupCopy;

    public sealed record ConfirmedAuthor(string Name);

    public sealed record ReceivedFriendsSetupCopy(
        Guid LocalSavedCopyId,
        Guid VersionId);

    /// <summary>
    /// None is one shared instance with two empty sets, so callers can return "nothing saved"
    /// without allocating.
    /// </summary>
    public sealed record SavedReceivedSetupKeys(IReadOnlySet<Guid> Deliveries, IReadOnlySet<Guid> Publications)
    {
        public static SavedReceivedSetupKeys None { get; } = new(
            new HashSet<Guid>(),
            new HashSet<Guid>());
    }

    /// <summary>
    /// Every id is kept as text. Receipt and the path helpers run Guid.Parse on LocalSavedCopyId
    /// and VersionId, so both must hold valid Guid text. ReadPrepared deserializes PreparedJson and
    /// checks it against PayloadDigestSha256.
    /// </summary>
    private sealed class ReceivedSetupIntent
    {
        public string? ServiceOrigin { get; set; }
        public string AccountId { get; set; } = "";
        public string DeliveryId { get; set; } = "";
        public string LocalSavedCopyId { get; set; } = "";
        public string VersionId { get; set; } = "";
        public string AckId { get; set; } = "";
        public string ArtifactDigestSha256 { get; set; } = "";
        public string PreparedJson { get; set; } = "";
        public string PayloadDigestSha256 { get; set; } = "";
        public string State { get; set; } = "";
    }

    /// <summary>
    /// SchemaVersion starts at 1, and ReadPrepared rejects any other value. RawText is filled by
    /// PrepareReceivedSetup from the payload or the snapshot.
    /// </summary>
    private sealed class PreparedReceivedSetup
    {
        public int SchemaVersion { get; set; } = 1;
        public string SimulatorId { get; set; } = "";
        public string CarId { get; set; } = "";
        public string TrackId { get; set; } = "";
        public string Name { get; set; } = "";
        public string ReceiverDisplay { get; set; } = "";
        public string AuthorId { get; set; } = "";
        public string AuthorDisplay { get; set; } = "";
        public string Note { get; set; } = "";
        public string[] Tags { get; set; } = Array.Empty<string>();
        public SetupSnapshot Snapshot { get; set; } = new();
        public string RawText { get; set; } = null!;
        public DateTime CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// CommitValidatedSavedLapAsync serializes this record into MetaJson, and ListSavedLapsAsync
    /// reads it back. A row whose JSON reads as null is skipped.
    /// </summary>
    public sealed record SavedLapMeta(
        string SimulatorId,
        string CarId,
        string TrackId,
        string LayoutKind,
        string LayoutId,
        Guid ExportId,
        int LapTimeMs,
        string CaptureProfile,
        bool HasSetup,
        Guid AuthorId,
        string AuthorDisplay,
        Guid PublicationId,
        string SourceDigestSha256);

    /// <summary>
    /// AckId is set only for copies whose origin is a delivery. Other origins leave it null.
    /// </summary>
    public sealed record SavedLapCopy(Guid LocalSavedCopyId, Guid? AckId);

    public sealed partial record SavedLapRecord(
        Guid LocalSavedCopyId,
        SavedLapOrigin Origin,
        SavedLapMeta Meta,
        string ArtifactDigestSha256,
        DateTimeOffset SavedAtUtc,
        bool FileAvailable);
}
