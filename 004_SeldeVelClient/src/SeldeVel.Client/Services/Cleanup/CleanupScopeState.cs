/*
 * Immutable records describe one cleanup scope's saved state: policy state and revision, an
 * optional pending policy change, confirmed favorites, a journal of favorite toggles with
 * ordinals, and inventory progress.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Cleanup;

public sealed record FavoriteJournalEntry(
    Guid SessionId,
    bool Favorite,
    Guid OperationId,
    long Ordinal);

public sealed record PendingPolicyChange(
    string State,
    long ExpectedRevision,
    string Source);

public sealed record CleanupScopeState
{
    public string PolicyState { get; init; } = "paused";
    public long PolicyRevision { get; init; }
    public PendingPolicyChange? PendingPolicy { get; init; }
    public IReadOnlyList<Guid> ConfirmedFavorites { get; init; } = [];
    public bool FavoritesKnown { get; init; }
    public IReadOnlyList<FavoriteJournalEntry> Journal { get; init; } = [];
    /// <summary>
    /// The JSON names differ from the property names, so serialized data uses silentInventory and
    /// lastSilentEvaluationUtc; changing these attributes changes the stored format.
    /// </summary>
    [JsonPropertyName("silentInventory")]
    public InventoryProgress Inventory { get; init; } = default!;
    [JsonPropertyName("lastSilentEvaluationUtc")]
    public DateTime? LastEvaluationUtc { get; init; }
    public long NextOrdinal { get; init; } = 1;
}
