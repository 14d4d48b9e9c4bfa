/*
 * Contracts for session cleanup: the remote API, a local per-scope state store, and a presenter
 * that asks the user for a cleanup choice. Every API call takes a CleanupScope and returns a
 * CleanupApiResult. Paged reads follow string cursors, while the deletion feed uses a numeric
 * cursor. The store changes state through a caller-supplied function and does not take a whole new
 * state.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Cleanup;

/// <summary>
/// Alongside HTTP-style answers, these statuses include Network, ScopeChanged, Invalid and
/// RateLimited.
/// </summary>
public enum CleanupApiStatus
{
    Ok, Accepted, NoContent, NotFound, Conflict, Unauthorized, Network, ScopeChanged, Invalid, ServerError, RateLimited
}

/// <summary>
/// Undecided is the first member, so a default CleanupChoice is Undecided.
/// </summary>
public enum CleanupChoice
{
    Undecided, Enable, KeepDisabled
}

/// <summary>
/// Four kinds of deletion outcome: Completed, Pending, Skipped and Failed.
/// </summary>
public enum SessionDeletionOutcomeKind
{
    Completed, Pending, Skipped, Failed
}

public interface ICleanupPresenter
{
    bool IsInteractive { get; }
    Task<CleanupChoice> ShowChoiceAsync(CancellationToken cancellationToken = default);
}

public interface ISessionCleanupApi
{
    Task<CleanupApiResult<SessionCleanupCapabilitiesDto>> CapabilitiesAsync(
        CleanupScope scope,
        CancellationToken cancellationToken = default);

    Task<CleanupApiResult<SessionCleanupPolicyDto>> GetPolicyAsync(
        CleanupScope scope,
        CancellationToken cancellationToken = default);

    Task<CleanupApiResult<SessionCleanupPolicyDto>> PutPolicyAsync(
        CleanupScope scope,
        SessionCleanupPolicyUpdateDto update,
        CancellationToken cancellationToken = default);

    Task<CleanupApiResult<SessionCleanupFavoritesPageDto>> GetFavoritesPageAsync(
        CleanupScope scope,
        string? cursor,
        CancellationToken cancellationToken = default);

    Task<CleanupApiResult<SessionCleanupFavoriteResultDto>> PutFavoriteAsync(
        CleanupScope scope,
        Guid sessionId,
        SessionCleanupFavoriteUpdateDto update,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A UTC cutoff is passed alongside the paging cursor on each candidate page request.
    /// </summary>
    Task<CleanupApiResult<SessionCleanupCandidatesPageDto>> GetCandidatesPageAsync(
        CleanupScope scope,
        DateTime cutoffUtc,
        string? cursor,
        CancellationToken cancellationToken = default);

    Task<CleanupApiResult<SessionCleanupBatchEnvelopeDto>> GetBatchAsync(
        CleanupScope scope,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Inventory is uploaded page by page under one inventory id with an explicit page number, and
    /// each call returns a receipt.
    /// </summary>
    Task<CleanupApiResult<SessionCleanupInventoryReceiptDto>> PutInventoryPageAsync(
        CleanupScope scope,
        Guid inventory,
        int page,
        SessionCleanupInventoryPageDto entries,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both PrepareBatchAsync and GetBatchAsync return the batch envelope, and the entries of a
    /// batch are then read by batchId and cursor.
    /// </summary>
    Task<CleanupApiResult<SessionCleanupBatchEnvelopeDto>> PrepareBatchAsync(
        CleanupScope scope,
        SessionCleanupPrepareBatchDto request,
        CancellationToken cancellationToken = default);

    Task<CleanupApiResult<SessionCleanupBatchEntriesPageDto>> GetBatchEntriesAsync(
        CleanupScope scope,
        Guid batchId,
        string? cursor,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A deletion request returns an acknowledgement, while ListDeletionsAsync pages the deletion
    /// feed with a long cursor.
    /// </summary>
    Task<CleanupApiResult<SessionDeletionAckDto>> RequestDeletionAsync(
        CleanupScope scope,
        SessionDeletionOperationDto request,
        CancellationToken cancellationToken = default);

    Task<CleanupApiResult<SessionDeletionFeedDto>> ListDeletionsAsync(
        CleanupScope scope,
        long cursor,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// LoadAsync reads the state for one scope. UpdateAsync takes a function from the current state to
/// a new one and returns a CleanupScopeState.
/// </summary>
public interface ISessionCleanupStore
{
    Task<CleanupScopeState> LoadAsync(CleanupScope scope, CancellationToken cancellationToken = default);

    Task<CleanupScopeState> UpdateAsync(
        CleanupScope scope,
        Func<CleanupScopeState, CleanupScopeState> change,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Unknown is the first member and therefore the default.
/// </summary>
public enum InstallCohort
{
    Unknown, FreshInstall, ExistingInstall
}
