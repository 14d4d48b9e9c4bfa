using System.Text.Json;
using SeldeVel.Client.Services.Cleanup;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services;

/// <summary>The pilot's recorded sessions (uploaded by the Agent): pages, detail, filter choices and attached setups.</summary>
public sealed partial class ApiClient
{
    public async Task<List<SessionSummaryDto>?> GetSessionsAsync(
        int page,
        int pageSize,
        string? simulatorId = null,
        string? sessionType = null,
        string? carModel = null,
        string? trackName = null,
        string? date = null,
        string? duration = null,
        CancellationToken cancellationToken = default)
    {
        var result = await CallAsync<List<SessionSummaryDto>>(HttpMethod.Get, "/api/sessions" + Query(
            ("page", page), ("pageSize", pageSize), ("simulatorId", simulatorId), ("sessionType", sessionType),
            ("carModel", carModel), ("trackName", trackName), ("date", date), ("duration", duration)),
            cancellationToken: cancellationToken);
        return result.Success ? result.Data ?? [] : null;
    }

    /// <summary>Sends a session's summary to <c>POST /api/sessions</c>, as the Agent sends a captured one.</summary>
    public async Task<bool> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken = default) =>
        (await SendAsync(HttpMethod.Post, "/api/sessions", request, true, cancellationToken)).Success;

    public async Task<SessionDetailDto?> GetSessionDetailAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        (await CallAsync<SessionDetailDto>(HttpMethod.Get, $"/api/sessions/{sessionId:D}",
            cancellationToken: cancellationToken)).Data;

    /// <summary>The filter choices over all sessions, or over one simulator's.</summary>
    public async Task<SessionFiltersDto?> GetSessionFiltersAsync(string? simulatorId = null, CancellationToken cancellationToken = default) =>
        (await CallAsync<SessionFiltersDto>(HttpMethod.Get, "/api/sessions/filters" + Query(("simulatorId", simulatorId)),
            cancellationToken: cancellationToken)).Data;

    public async Task<SessionDetailDto?> AddSessionSetupAsync(Guid sessionId, SessionSetupEntry entry) =>
        (await CallAsync<SessionDetailDto>(HttpMethod.Post, $"/api/sessions/{sessionId:D}/setups", entry)).Data;

    public async Task<SessionDetailDto?> RemoveSessionSetupAsync(Guid sessionId, Guid entryId) =>
        (await CallAsync<SessionDetailDto>(HttpMethod.Delete, $"/api/sessions/{sessionId:D}/setups/{entryId:D}")).Data;

    /// <summary>Names the local laps of a session on the server, so that deleting the session there also
    /// withdraws what was shared from them.</summary>
    public Task<CleanupApiResult<JsonElement>> RegisterDeletionSourcesAsync(
        CleanupScope scope, Guid sessionId, SessionDeletionSourcesDto sources, CancellationToken cancellationToken = default) =>
        CleanupCallAsync<JsonElement>(scope, HttpMethod.Post, $"/api/sessions/{sessionId:D}/deletion-sources",
            sources, cancellationToken);
}
