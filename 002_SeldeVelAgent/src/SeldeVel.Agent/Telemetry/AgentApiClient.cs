/*
 * Sends the agent's session uploads and reads the server's deletion feed over HTTP. Each request
 * goes to the service origin of a LocalSessionSnapshot and carries that snapshot's bearer token.
 * Callers take a snapshot from Current and pass it back in, and uploads for a snapshot that no
 * longer matches the current one are refused as Unauthorized. A Retry-After header on a failed
 * response records a per-origin deferral, which CanSend reports until it expires. Network errors,
 * timeouts and cancellations become result values instead of exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using Microsoft.Extensions.Logging;

namespace SeldeVel.Agent.Telemetry;

public class AgentApiClient
{
    private readonly ILogger<AgentApiClient> _logger;
    private readonly HttpClient _http;
    private readonly Func<LocalSessionSnapshot?> _current;
    /// <summary>
    /// _deferredOrigin and _deferredUntil hold only one deferral at a time, so a later Retry-After
    /// from any origin replaces the earlier one.
    /// </summary>
    private string? _deferredOrigin;
    private DateTimeOffset _deferredUntil;

    /// <summary>
    /// The default client uses a 30-second timeout and reads the snapshot from LocalSessionIdentity
    /// on every use of Current, so a changed session is picked up without rebuilding the client.
    /// </summary>
    public AgentApiClient(ILogger<AgentApiClient> logger)
        : this(logger, new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, static () =>
            LocalSessionIdentity.TryReadCurrent(out var snapshot) ? snapshot : null)
    {
        var key = TestGateway.ReadClientKey();
        // The gateway key header is added only when a key is present, and TryAddWithoutValidation
        // sends the value as given.
        if (!string.IsNullOrEmpty(key)) _http.DefaultRequestHeaders.TryAddWithoutValidation("X-SeldeVel-Gateway-Key", key);
    }

    /// <summary>
    /// Takes the HttpClient and the snapshot source from the caller and adds no gateway header.
    /// </summary>
    internal AgentApiClient(ILogger<AgentApiClient> logger, HttpClient http, Func<LocalSessionSnapshot?> current)
    {
        _logger = logger;
        _http = http;
        _current = current;
    }

    internal LocalSessionSnapshot? Current => _current();

    /// <summary>
    /// Compares Verified values with ==. When there is no current snapshot the left side is null,
    /// so the result is false for any snapshot whose Verified is non-null.
    /// </summary>
    internal bool IsCurrent(LocalSessionSnapshot snapshot)
        => Current?.Verified == snapshot.Verified;

    /// <summary>
    /// Sending is allowed when the recorded deferral is for a different origin or its deadline has
    /// passed. For example, after a 120-second Retry-After, only that origin is blocked, and only
    /// for two minutes.
    /// </summary>
    internal bool CanSend(LocalSessionSnapshot snapshot)
        => _deferredOrigin != snapshot.Verified.Scope.ServiceOrigin || _deferredUntil <= DateTimeOffset.UtcNow;

    internal async Task<DeletionFeedRead> ReadFeedAsync(LocalSessionSnapshot snapshot, long cursor,
        CancellationToken token)
    {
        try
        {
            using var message = CreateMessage(snapshot, HttpMethod.Get,
                $"/api/sessions/deletions?cursor={cursor}&limit=100");
            using var response = await _http.SendAsync(message, token).ConfigureAwait(false);
            // 404 and 501 are the only outcomes whose result has true as its second value; every
            // other failure returns false.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented)
                return new DeletionFeedRead(null, true);
            if (!response.IsSuccessStatusCode)
            {
                HonorRetryAfter(snapshot, response);
                return new DeletionFeedRead(null, false);
            }
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false);
            var root = document.RootElement;
            // The raw JSON is checked for all three property names before typed deserialization,
            // so a body that lacks any of them is rejected instead of being filled with defaults.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("items", out _)
                || !root.TryGetProperty("nextCursor", out _)
                || !root.TryGetProperty("hasMore", out _)) return new DeletionFeedRead(null, false);
            var dto = JsonSerializer.Deserialize<SessionDeletionFeedDto>(root);
            // A page is rejected if it has more items than the requested limit of 100, or if it
            // claims more pages while holding no items, which would leave the cursor where it was.
            if (dto?.Items is null || dto.Items.Count > 100 || dto.HasMore && dto.Items.Count == 0)
                return new DeletionFeedRead(null, false);
            // Sequences must rise strictly from the request cursor, and nextCursor must equal the
            // last one. With cursor 10 and items 11 and 14, nextCursor must be 14; items 11 and
            // 11, or a nextCursor of 15, reject the page. An empty page therefore needs nextCursor
            // equal to the cursor.
            var expected = cursor;
            foreach (var item in dto.Items)
            {
                if (item.SessionId == Guid.Empty || item.Sequence <= expected) return new DeletionFeedRead(null, false);
                expected = item.Sequence;
            }
            return dto.NextCursor == expected ? new DeletionFeedRead(dto, false) : new DeletionFeedRead(null, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only the exception type name is logged, and the caller sees the same failed read as
            // for a bad status.
            _logger.LogDebug("Deletion feed unavailable ({Error}).", ex.GetType().Name);
            return new DeletionFeedRead(null, false);
        }
    }

    /// <summary>
    /// Without a current snapshot the upload is reported as Unauthorized and no request is made.
    /// </summary>
    public Task<SessionPostOutcome> PostSessionAsync(CreateSessionRequest request)
        => Current is { } snapshot ? PostSessionAsync(request, snapshot, default) : Task.FromResult(SessionPostOutcome.Unauthorized);

    internal async Task<SessionPostOutcome> PostSessionAsync(CreateSessionRequest request,
        LocalSessionSnapshot snapshot, CancellationToken token)
    {
        // Checked again here because the snapshot passed in may have been replaced since the
        // caller read it.
        if (!IsCurrent(snapshot)) return SessionPostOutcome.Unauthorized;
        try
        {
            using var message = CreateMessage(snapshot, HttpMethod.Post, "/api/sessions");
            message.Content = JsonContent.Create(request);
            using var response = await _http.SendAsync(message, token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return SessionPostOutcome.Success;
            // Every non-success response may set a deferral, and this happens before the outcome
            // is classified.
            HonorRetryAfter(snapshot, response);
            // A 422 is Suppressed only when its JSON body has code SESSION_DELETED. Any other
            // code, or a body that fails JSON parsing, makes it a permanent failure.
            if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                try
                {
                    var error = await response.Content.ReadFromJsonAsync<SessionApiErrorDto>(token).ConfigureAwait(false);
                    if (error?.Code == "SESSION_DELETED") return SessionPostOutcome.Suppressed;
                }
                catch (JsonException) { }
                return SessionPostOutcome.PermanentFailure;
            }
            // 400 is permanent and 401 is Unauthorized. Every other status, such as 429 or a 5xx,
            // is treated as retryable.
            return response.StatusCode switch
            {
                HttpStatusCode.BadRequest => SessionPostOutcome.PermanentFailure,
                HttpStatusCode.Unauthorized => SessionPostOutcome.Unauthorized,
                _ => SessionPostOutcome.Retryable,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network errors, timeouts and cancellation all count as retryable.
            _logger.LogDebug("Session upload unavailable ({Error}).", ex.GetType().Name);
            return SessionPostOutcome.Retryable;
        }
    }

    private static HttpRequestMessage CreateMessage(LocalSessionSnapshot snapshot, HttpMethod method, string path)
    {
        // ServiceOrigin and the path are joined by plain concatenation, so an origin ending in a
        // slash would produce a double slash.
        var message = new HttpRequestMessage(method, snapshot.Verified.Scope.ServiceOrigin + path);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", snapshot.BearerToken);
        return message;
    }

    private void HonorRetryAfter(LocalSessionSnapshot snapshot, HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header is null) return;
        _deferredOrigin = snapshot.Verified.Scope.ServiceOrigin;
        // An absolute Retry-After date takes precedence. Otherwise the delta is added to now, and
        // a header with neither defers only until now, which CanSend already treats as expired.
        _deferredUntil = header.Date ?? DateTimeOffset.UtcNow.Add(header.Delta ?? TimeSpan.Zero);
    }
}
