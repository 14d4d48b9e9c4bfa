/*
 * Declares the immutable JSON transport records for content-item revisions, track-layout revisions
 * and challenge content entries. System.Text.Json attributes fix each wire name in camelCase,
 * independent of any naming policy in the serializer options. Members marked required must be set
 * in every object initializer, and init-only setters stop them from changing after construction.
 * The layout and challenge records hold Guid references to item revisions and copy some of their
 * text fields. They do not embed the revision records themselves.
 */
using System;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs
{
    /// <summary>
    /// Transport projection of one immutable competitive content-item revision.
    /// </summary>
    public sealed record CompetitiveContentItemRevisionDto
    {
        /// <summary>
        /// Id is separate from ItemId, so several records with different Revision numbers can carry
        /// the same ItemId.
        /// </summary>
        [JsonPropertyName("id")]
        public required Guid Id { get; init; }

        [JsonPropertyName("itemId")]
        public required Guid ItemId { get; init; }

        [JsonPropertyName("revision")]
        public required int Revision { get; init; }

        [JsonPropertyName("simulatorId")]
        public required string SimulatorId { get; init; }

        [JsonPropertyName("kind")]
        public required string Kind { get; init; }

        [JsonPropertyName("origin")]
        public required string Origin { get; init; }

        [JsonPropertyName("sourceNamespace")]
        public required string SourceNamespace { get; init; }

        [JsonPropertyName("technicalId")]
        public required string TechnicalId { get; init; }

        [JsonPropertyName("displayName")]
        public required string DisplayName { get; init; }

        /// <summary>
        /// Author is the only optional member of this record. It has no ignore attribute, so a null
        /// value follows the serializer's default null handling.
        /// </summary>
        [JsonPropertyName("author")]
        public string? Author { get; init; }

        [JsonPropertyName("contentVersion")]
        public required string ContentVersion { get; init; }

        [JsonPropertyName("status")]
        public required string Status { get; init; }

        [JsonPropertyName("sourceDocumentDigest")]
        public required string SourceDocumentDigest { get; init; }

        /// <summary>
        /// RowVersion is a long carried as-is; nothing in these records reads or compares it.
        /// </summary>
        [JsonPropertyName("rowVersion")]
        public required long RowVersion { get; init; }
    }

    /// <summary>
    /// Pairs a track-shape item revision with one backend-neutral layout identity.
    /// </summary>
    public sealed record CompetitiveTrackLayoutRevisionDto
    {
        [JsonPropertyName("id")]
        public required Guid Id { get; init; }

        [JsonPropertyName("layoutId")]
        public required Guid LayoutId { get; init; }

        /// <summary>
        /// This is a bare Guid, and nothing here checks that it matches the Id of an item revision.
        /// </summary>
        [JsonPropertyName("trackItemRevisionId")]
        public required Guid TrackItemRevisionId { get; init; }

        [JsonPropertyName("revision")]
        public required int Revision { get; init; }

        [JsonPropertyName("layoutKind")]
        public required string LayoutKind { get; init; }

        /// <summary>
        /// TechnicalLayoutId may be null, whereas TechnicalId on the item revision is required.
        /// </summary>
        [JsonPropertyName("technicalLayoutId")]
        public string? TechnicalLayoutId { get; init; }

        [JsonPropertyName("displayName")]
        public required string DisplayName { get; init; }

        [JsonPropertyName("status")]
        public required string Status { get; init; }

        [JsonPropertyName("sourceDocumentDigest")]
        public required string SourceDocumentDigest { get; init; }

        [JsonPropertyName("rowVersion")]
        public required long RowVersion { get; init; }
    }

    /// <summary>
    /// Opaque chart/content package metadata retained by a challenge edition. It intentionally
    /// carries no backend classification or admission semantics.
    /// </summary>
    public sealed record ChallengeContentPackageDto(
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("displayName")] string DisplayName);

    /// <summary>
    /// Self-contained challenge content entry.
    /// </summary>
    public sealed record FrozenCompetitiveContentItemDto
    {
        /// <summary>
        /// The entry keeps RevisionId plus copied identity and version text. It has no Kind,
        /// Status, SimulatorId or RowVersion, so any of those must be looked up through RevisionId.
        /// </summary>
        [JsonPropertyName("revisionId")]
        public required Guid RevisionId { get; init; }

        [JsonPropertyName("origin")]
        public required string Origin { get; init; }

        [JsonPropertyName("sourceNamespace")]
        public required string SourceNamespace { get; init; }

        [JsonPropertyName("technicalId")]
        public required string TechnicalId { get; init; }

        [JsonPropertyName("displayName")]
        public required string DisplayName { get; init; }

        [JsonPropertyName("author")]
        public string? Author { get; init; }

        [JsonPropertyName("contentVersion")]
        public required string ContentVersion { get; init; }

        /// <summary>
        /// WhenWritingNull drops the property from serialized output when it is null. When reading,
        /// a missing property leaves SourcePackage null.
        /// </summary>
        [JsonPropertyName("sourcePackage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ChallengeContentPackageDto? SourcePackage { get; init; }
    }
}
