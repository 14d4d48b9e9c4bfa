/*
 * Defines the JSON shapes for personal deliveries. Each property carries an explicit camelCase
 * name through System.Text.Json attributes. One record describes a delivery with its ids, digest,
 * times, state and row version. A request record acknowledges that content has been saved, and a
 * small record pairs a delivery id with its resulting state.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

/// <summary>One personal delivery the caller’s Driver holds, plus the signed content to save.</summary>
public sealed record PersonalDeliveryDto
{
    /// <summary>
    /// Every `required` member must be set in an object initializer, and System.Text.Json rejects
    /// incoming JSON that lacks any of them.
    /// </summary>
    [JsonPropertyName("deliveryId")]   public required Guid           DeliveryId   { get; init; }
    [JsonPropertyName("publicationId")] public required Guid           PublicationId { get; init; }
    [JsonPropertyName("artifactId")]    public required Guid           ArtifactId   { get; init; }
    [JsonPropertyName("recipientId")]   public required Guid           RecipientId  { get; init; }
    /// <summary>
    /// Unlike its neighbours this is not required, so JSON without "deliveryGeneration" leaves it
    /// at 0.
    /// </summary>
    [JsonPropertyName("deliveryGeneration")] public long                      DeliveryGeneration { get; init; }

    /// <summary>
    /// The digest is a plain string, and nothing in this record checks its length or format.
    /// </summary>
    [JsonPropertyName("digestSha256")] public required string                 DigestSha256    { get; init; }
    [JsonPropertyName("sentAtUtc")]    public required DateTimeOffset          SentAtUtc       { get; init; }
    [JsonPropertyName("expiresAtUtc")] public required DateTimeOffset          ExpiresAtUtc    { get; init; }
    [JsonPropertyName("state")]        public required PersonalDeliveryState   State           { get; init; }
    [JsonPropertyName("rowVersion")]   public required long                   RowVersion      { get; init; }

    /// <summary>
    /// These four optional members are left out of the JSON output when null. When they are missing
    /// from input, they stay null.
    /// </summary>
    [JsonPropertyName("kind")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Kind { get; init; }

    [JsonPropertyName("sourceLocalId")]   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceLocalId   { get; init; }

    [JsonPropertyName("sourceVersionId")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceVersionId { get; init; }

    [JsonPropertyName("contentPath")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContentPath { get; init; }
}

/// <summary>Recipient acknowledgement that the signed content has been saved.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DeliverySavedAcknowledgementRequest
{
    /// <summary>
    /// Because the record disallows unmapped members, deserializing JSON with any property besides
    /// these three throws, so a request can carry only the digest, saved-copy id and ack id.
    /// </summary>
    [JsonPropertyName("digestSha256")]     public required string DigestSha256     { get; init; }
    [JsonPropertyName("localSavedCopyId")] public required Guid   LocalSavedCopyId { get; init; }
    [JsonPropertyName("ackId")]            public required Guid   AckId            { get; init; }
}

/// <summary>
/// This record has no unmapped-member setting, so extra JSON properties are ignored by default when
/// it is read.
/// </summary>
public sealed record DeliverySavedAcknowledgementDto
{
    [JsonPropertyName("deliveryId")] public required Guid                 DeliveryId { get; init; }
    [JsonPropertyName("state")]      public required PersonalDeliveryState State      { get; init; }
}
