/*
 * Holds a session cleanup policy whose State falls back to "pendingChoice" when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record SessionCleanupPolicyDto
{
    [JsonPropertyName("state")]
    public string State { get; init; } = "pendingChoice";

    [JsonPropertyName("revision")]
    public long Revision { get; init; }

    [JsonPropertyName("newAccount")]
    public bool NewAccount { get; init; }
}
