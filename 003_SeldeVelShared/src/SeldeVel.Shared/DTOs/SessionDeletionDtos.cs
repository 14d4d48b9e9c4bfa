/*
 * Records that carry session deletion and cleanup data as JSON, each property mapped to a fixed
 * camelCase name by its attribute. A deletion request lists lap keys. An acknowledgement and each
 * feed mark carry a sequence number. The feed pages its marks with a cursor and a has-more flag.
 * Capability flags are derived on read and never serialized, and a separate record holds an error
 * code with its message.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record SessionDeletionSourcesDto(
    IReadOnlyList<SessionDeletionLapKeyDto> Laps
);

public sealed record SessionDeletionAckDto
{
    [JsonPropertyName("operationId")]
    public Guid OperationId { get; init; }

    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; } = "pending";

    [JsonPropertyName("sequence")]
    public long Sequence { get; init; }
}

public sealed record SessionDeletionMarkDto
{
    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; init; }

    [JsonPropertyName("sequence")]
    public long Sequence { get; init; }
}

public sealed record SessionDeletionFeedDto
{
    [JsonPropertyName("items")]
    public IReadOnlyList<SessionDeletionMarkDto> Items { get; init; } = Array.Empty<SessionDeletionMarkDto>();

    [JsonPropertyName("nextCursor")]
    public long NextCursor { get; init; }

    [JsonPropertyName("hasMore")]
    public bool HasMore { get; init; }
}

public sealed record SessionCleanupCapabilitiesDto
{
    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("automaticVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? AutomaticVersion { get; init; }

    /// <summary>
    /// True only for Version exactly 1; 0 or 2 give false.
    /// </summary>
    [JsonIgnore]
    public bool Supported => Version == 1;

    /// <summary>
    /// Needs both checks: Version 1 with AutomaticVersion 2 gives true, Version 2 with 2 gives
    /// false, and a null AutomaticVersion gives false.
    /// </summary>
    [JsonIgnore]
    public bool AutomaticCleanup => Supported && AutomaticVersion == 2;
}

public sealed record SessionApiErrorDto
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("code")]
    public string Code { get; init; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;
}
