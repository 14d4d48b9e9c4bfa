/*
 * Defines the JSON wire shapes for preparing session cleanup batches, paging inventory and batch
 * entries, and describing a single session deletion. Each property in these records carries an
 * explicit camelCase JSON name, except in the lap key record. Fields marked WhenWritingNull are
 * left out of the output when null, so readers must treat a missing field as unset.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record SessionCleanupPrepareBatchDto
{
    [JsonPropertyName("operationId")]
    public required Guid OperationId { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so it is written as [] unless a caller sets it
    /// to null explicitly.
    /// </summary>
    [JsonPropertyName("localCandidates")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SessionCleanupCandidateDto> LocalCandidates { get; init; } =
        Array.Empty<SessionCleanupCandidateDto>();

    [JsonPropertyName("inventoryId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? InventoryId { get; init; }

    [JsonPropertyName("pageCount")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PageCount { get; init; }
}

public sealed record SessionCleanupInventoryPageDto(
    [property: JsonPropertyName("localCandidates")] IReadOnlyList<SessionCleanupCandidateDto> LocalCandidates);

public sealed record SessionCleanupInventoryReceiptDto(
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("count")] int Count);

public sealed record SessionCleanupBatchEntryDto
{
    [JsonPropertyName("trackName")]
    public string? TrackName { get; init; }

    [JsonPropertyName("carModel")]
    public string? CarModel { get; init; }

    [JsonPropertyName("localOnly")]
    public bool LocalOnly { get; init; }

    [JsonPropertyName("sessionId")]
    public required Guid SessionId { get; init; }

    [JsonPropertyName("endedAtUtc")]
    public required DateTime EndedAtUtc { get; init; }

    /// <summary>
    /// When the JSON omits the state, the entry keeps the "pending" default.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; init; } = "pending";
}

public sealed record SessionCleanupBatchEntriesPageDto
{
    [JsonPropertyName("items")]
    public IReadOnlyList<SessionCleanupBatchEntryDto> Items { get; init; } = Array.Empty<SessionCleanupBatchEntryDto>();

    [JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }
}

public sealed record SessionDeletionOperationDto
{
    [JsonPropertyName("operationId")]
    public required Guid OperationId { get; init; }

    [JsonPropertyName("sessionId")]
    public required Guid SessionId { get; init; }

    /// <summary>
    /// When the JSON omits the reason, it falls back to "manual".
    /// </summary>
    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "manual";

    /// <summary>
    /// Nullable so that an omitted field stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("reserveUnuploaded")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ReserveUnuploaded { get; init; }

    [JsonPropertyName("batchId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BatchId { get; init; }
}

/// <summary>
/// Has no JsonPropertyName attributes, so its field names follow the serializer's configured naming
/// policy.
/// </summary>
public sealed record SessionDeletionLapKeyDto(int SequenceIndex, int LapNumber);
