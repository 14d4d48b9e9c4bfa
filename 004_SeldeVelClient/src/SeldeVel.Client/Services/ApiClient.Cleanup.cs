/*
 * Implements the session cleanup API by routing every call through CleanupCallAsync. That method
 * first compares the signed-in account and service origin with the caller's CleanupScope, and
 * returns ScopeChanged when they differ. Otherwise it sends the request through SendAsync, maps
 * the HTTP status to a CleanupApiStatus and deserializes the body into the expected DTO. Calls
 * whose request carries an OperationId use it as the idempotency key; policy updates and inventory
 * page uploads send no key.
 */
using System.Text.Json;
using SeldeVel.Client.Services.Cleanup;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services;

/// <summary>Session cleanup: the account's policy, favourites, candidates, batches and deletions. Each call is
/// made for one account and service; when the signed-in session no longer is that scope it is not sent.</summary>
public sealed partial class ApiClient : ISessionCleanupApi
{
    public Task<CleanupApiResult<SessionCleanupCapabilitiesDto>> CapabilitiesAsync(
        CleanupScope scope, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupCapabilitiesDto>(scope, HttpMethod.Get, "/api/sessions/cleanup/capabilities", null, cancellationToken);

    public Task<CleanupApiResult<SessionCleanupPolicyDto>> GetPolicyAsync(
        CleanupScope scope, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupPolicyDto>(scope, HttpMethod.Get, "/api/sessions/cleanup/policy", null, cancellationToken);

    public Task<CleanupApiResult<SessionCleanupPolicyDto>> PutPolicyAsync(
        CleanupScope scope, SessionCleanupPolicyUpdateDto update, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupPolicyDto>(scope, HttpMethod.Put, "/api/sessions/cleanup/policy", update, cancellationToken);

    public Task<CleanupApiResult<SessionCleanupFavoritesPageDto>> GetFavoritesPageAsync(
        CleanupScope scope, string? cursor, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupFavoritesPageDto>(scope, HttpMethod.Get,
            "/api/sessions/favorites" + Query(("cursor", cursor)), null, cancellationToken);

    /// <summary>
    /// The favourite update's own OperationId becomes the idempotency key, so repeating the same
    /// update reuses the same key.
    /// </summary>
    public Task<CleanupApiResult<SessionCleanupFavoriteResultDto>> PutFavoriteAsync(
        CleanupScope scope, Guid sessionId, SessionCleanupFavoriteUpdateDto update, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupFavoriteResultDto>(scope, HttpMethod.Put, $"/api/sessions/{sessionId:D}/favorite",
            update, cancellationToken, update.OperationId.ToString("D"));

    /// <summary>
    /// Candidates are requested against a UTC cutoff, one cursor page at a time.
    /// </summary>
    public Task<CleanupApiResult<SessionCleanupCandidatesPageDto>> GetCandidatesPageAsync(
        CleanupScope scope, DateTime cutoffUtc, string? cursor, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupCandidatesPageDto>(scope, HttpMethod.Get,
            "/api/sessions/cleanup/candidates" + Query(("cutoff", cutoffUtc), ("cursor", cursor)), null, cancellationToken);

    public Task<CleanupApiResult<SessionCleanupBatchEnvelopeDto>> GetBatchAsync(
        CleanupScope scope, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupBatchEnvelopeDto>(scope, HttpMethod.Get, "/api/sessions/cleanup/batch", null, cancellationToken);

    /// <summary>
    /// Inventory entries are uploaded by inventory id and page number, one page per call.
    /// </summary>
    public Task<CleanupApiResult<SessionCleanupInventoryReceiptDto>> PutInventoryPageAsync(
        CleanupScope scope, Guid inventory, int page, SessionCleanupInventoryPageDto entries,
        CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupInventoryReceiptDto>(scope, HttpMethod.Put,
            $"/api/sessions/cleanup/inventories/{inventory:D}/pages/{page}", entries, cancellationToken);

    public Task<CleanupApiResult<SessionCleanupBatchEnvelopeDto>> PrepareBatchAsync(
        CleanupScope scope, SessionCleanupPrepareBatchDto request, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupBatchEnvelopeDto>(scope, HttpMethod.Post, "/api/sessions/cleanup/batch",
            request, cancellationToken, request.OperationId.ToString("D"));

    public Task<CleanupApiResult<SessionCleanupBatchEntriesPageDto>> GetBatchEntriesAsync(
        CleanupScope scope, Guid batchId, string? cursor, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionCleanupBatchEntriesPageDto>(scope, HttpMethod.Get,
            $"/api/sessions/cleanup/batches/{batchId:D}/entries" + Query(("cursor", cursor)), null, cancellationToken);

    /// <summary>
    /// Deletion uses HTTP DELETE with a JSON body, and the session id in the route is taken from
    /// the request itself.
    /// </summary>
    public Task<CleanupApiResult<SessionDeletionAckDto>> RequestDeletionAsync(
        CleanupScope scope, SessionDeletionOperationDto request, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionDeletionAckDto>(scope, HttpMethod.Delete, $"/api/sessions/{request.SessionId:D}",
            request, cancellationToken, request.OperationId.ToString("D"));

    /// <summary>
    /// The deletion feed is read by a numeric cursor with a fixed limit of 100. It is the only
    /// cleanup call that passes atRoot: true.
    /// </summary>
    public Task<CleanupApiResult<SessionDeletionFeedDto>> ListDeletionsAsync(
        CleanupScope scope, long cursor, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<SessionDeletionFeedDto>(scope, HttpMethod.Get,
            "/api/sessions/deletions" + Query(("cursor", cursor), ("limit", 100)), null, cancellationToken, atRoot: true);

    private async Task<CleanupApiResult<T>> CleanupCallAsync<T>(
        CleanupScope scope, HttpMethod method, string path, object? body, CancellationToken cancellationToken,
        string? idempotencyKey = null, bool atRoot = false)
    {
        // The scope is checked before anything is sent. If no social session scope is available,
        // or its account or origin differs from the caller's scope, the call returns ScopeChanged
        // without a request.
        if (!TryGetSocialSessionScope(out var accountId, out var origin)
            || accountId != scope.AccountId || origin != scope.ServiceOrigin)
            return new(CleanupApiStatus.ScopeChanged);

        var reply = await SendAsync(method, path, body, true, cancellationToken, idempotencyKey: idempotencyKey, atRoot: atRoot);
        // The order of the arms matters. 204 and 202 are matched before the general 2xx range, so
        // 201 maps to Ok. 0 maps to Network, and statuses such as 400, 403 or any 3xx fall through
        // to Invalid.
        var status = reply.Status switch
        {
            0 => CleanupApiStatus.Network,
            204 => CleanupApiStatus.NoContent,
            202 => CleanupApiStatus.Accepted,
            >= 200 and < 300 => CleanupApiStatus.Ok,
            401 => CleanupApiStatus.Unauthorized,
            404 => CleanupApiStatus.NotFound,
            409 => CleanupApiStatus.Conflict,
            429 => CleanupApiStatus.RateLimited,
            >= 500 => CleanupApiStatus.ServerError,
            _ => CleanupApiStatus.Invalid,
        };
        T? data = default;
        // The body is read only on success and only when it is not JSON null; otherwise data stays
        // at its default.
        if (reply.Success && reply.Data is { ValueKind: not JsonValueKind.Null } payload)
        {
            // A body that does not fit T turns even a successful status into Invalid with the code
            // INVALID_RESPONSE. The server date is still kept.
            try { data = payload.Deserialize<T>(Json); }
            catch (JsonException) { return new(CleanupApiStatus.Invalid, default, "INVALID_RESPONSE", reply.ServerDateUtc); }
        }
        // The error code is passed only on failure. The server date and retry-after are passed
        // through in both cases.
        return new(status, data, reply.Success ? null : reply.Code, reply.ServerDateUtc, reply.RetryAfter);
    }
}
