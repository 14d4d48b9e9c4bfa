/*
 * Defines the JSON shape of an exported setup artifact with System.Text.Json attributes that fix
 * each property's camelCase name. The artifact wraps a portable payload and can carry a
 * competitive setup copy, which lists single property changes whose values stay as raw JSON.
 * Members marked required must be present when deserializing, or the serializer throws.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record SetupArtifactDto
{
    [JsonPropertyName("format")] public required string Format { get; init; }
    [JsonPropertyName("schemaVersion")] public required int SchemaVersion { get; init; }
    [JsonPropertyName("exportId")] public required Guid ExportId { get; init; }
    [JsonPropertyName("sourceVersionId")] public required Guid SourceVersionId { get; init; }
    [JsonPropertyName("nativeRepresentation")] public required string NativeRepresentation { get; init; }
    [JsonPropertyName("payload")] public required SetupPortablePayload Payload { get; init; }
    /// <summary>
    /// When this is null it is left out of the written JSON, so an artifact without a competitive
    /// copy has no such key.
    /// </summary>
    [JsonPropertyName("competitiveSetup")][JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public CompetitiveSetupCopyDto? CompetitiveSetup { get; init; }
    /// <summary>
    /// Collects any JSON properties not mapped above when reading and writes them back when
    /// writing, so unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

public sealed record CompetitiveSetupCopyDto
{
    public const string SchemaId="seldevel.competitive-setup-copy.v1";
    [JsonPropertyName("schema")] public required string Schema { get; init; }
    [JsonPropertyName("kind")] public required string Kind { get; init; }
    [JsonPropertyName("lapId")] public required Guid LapId { get; init; }
    [JsonPropertyName("historyCoverage")] public required string HistoryCoverage { get; init; }
    [JsonPropertyName("omittedChanges")] public required int OmittedChanges { get; init; }
    [JsonPropertyName("totalChanges")] public required int TotalChanges { get; init; }
    [JsonPropertyName("changes")] public required List<CompetitiveSetupChangeDto> Changes { get; init; }
}

public sealed record CompetitiveSetupChangeDto
{
    [JsonPropertyName("sequence")] public required long Sequence { get; init; }
    [JsonPropertyName("propertyId")] public required string PropertyId { get; init; }
    [JsonPropertyName("source")] public required string Source { get; init; }
    /// <summary>
    /// Values stay as JsonElement so any JSON type fits, and Previous may be absent while Current
    /// is required.
    /// </summary>
    [JsonPropertyName("previous")] public JsonElement? Previous { get; init; }
    [JsonPropertyName("current")] public required JsonElement Current { get; init; }
}
