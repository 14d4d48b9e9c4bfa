/*
 * Immutable records carried as JSON for session cleanup: a policy update, favorite toggles and
 * their results, paged favorite and candidate listings, and batch status wrapped in an envelope.
 * Every property is bound to a fixed camelCase name through JsonPropertyName, so renaming a C#
 * property leaves the wire format unchanged, while editing an attribute string breaks
 * compatibility.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record SessionCleanupPolicyUpdateDto
{
    [JsonPropertyName("state")]
    public string State { get; init; } = "disabled";

    [JsonPropertyName("expectedRevision")]
    public long ExpectedRevision { get; init; }

    [JsonPropertyName("source")]
    public string Source { get; init; } = "choice";
}

public sealed record SessionCleanupFavoriteItemDto
{
    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; init; }
}

public sealed record SessionCleanupFavoritesPageDto
{
    [JsonPropertyName("items")]
    public IReadOnlyList<SessionCleanupFavoriteItemDto> Items { get; init; } = Array.Empty<SessionCleanupFavoriteItemDto>();

    [JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }
}

public sealed record SessionCleanupFavoriteUpdateDto
{
    [JsonPropertyName("favorite")]
    public bool Favorite { get; init; }

    [JsonPropertyName("operationId")]
    public Guid OperationId { get; init; }
}

public sealed record SessionCleanupFavoriteResultDto
{
    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; init; }

    [JsonPropertyName("favorite")]
    public bool Favorite { get; init; }

    [JsonPropertyName("revision")]
    public long Revision { get; init; }
}

public sealed record SessionCleanupCandidateDto
{
    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; init; }

    [JsonPropertyName("endedAtUtc")]
    public DateTime EndedAtUtc { get; init; }
}

public sealed record SessionCleanupCandidatesPageDto
{
    [JsonPropertyName("items")]
    public IReadOnlyList<SessionCleanupCandidateDto> Items { get; init; } = Array.Empty<SessionCleanupCandidateDto>();

    [JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }

    [JsonPropertyName("cutoffUtc")]
    public DateTime CutoffUtc { get; init; }
}

public sealed record SessionCleanupBatchDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; } = string.Empty;

    [JsonPropertyName("count")]
    public int Count { get; init; }

    [JsonPropertyName("serverNowUtc")]
    public DateTime? ServerNowUtc { get; init; }
}

public sealed record SessionCleanupBatchEnvelopeDto
{
    [JsonPropertyName("serverNowUtc")]
    public DateTime? ServerNowUtc { get; init; }

    [JsonPropertyName("batch")]
    public SessionCleanupBatchDto? Batch { get; init; }
}
