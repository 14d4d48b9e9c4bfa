/*
 * Sends one time-anchor request and maps its HTTP outcome onto an AnchorTransportResult status.
 * The caller's cancellation is combined with the per-request timeout, and a gateway key header is
 * added only when one can be read. The response body is parsed leniently, and an authoritative
 * revocation code takes precedence over the HTTP status.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>Asks the service for a time anchor: POST /api/attempts/{id}/time-anchors with the session's bearer token.</summary>
public sealed class HttpAnchorTransport : IAnchorTransport
{
    private readonly HttpClient _client;

    public HttpAnchorTransport(HttpClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    public async Task<AnchorTransportResult> PostAsync(
        string serviceOrigin, Guid attemptId, string bearerToken, AnchorWireRequest request,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout shares a token with the caller's cancellation; the catch below tells the two
        // apart.
        deadline.CancelAfter(timeout);
        // The relative path starts with "/", so it replaces any path in serviceOrigin and keeps
        // only its scheme, host and port.
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(serviceOrigin), $"/api/attempts/{attemptId:D}/time-anchors"))
        {
            Content = JsonContent.Create(new { requestId = request.RequestId, nonce = request.Nonce, q0 = request.Q0 })
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        var gatewayKey = TestGateway.ReadClientKey();
        if (!string.IsNullOrEmpty(gatewayKey)) message.Headers.TryAddWithoutValidation("X-SeldeVel-Gateway-Key", gatewayKey);
        try
        {
            using var response = await _client.SendAsync(message, deadline.Token).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            string? code = null;
            JsonElement data = default;
            try
            {
                // An empty or non-JSON body leaves code null and data default; data is cloned
                // because the document is disposed at the end of this block.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false));
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("code", out var value) && value.ValueKind == JsonValueKind.String) code = value.GetString();
                    if (root.TryGetProperty("data", out var body) && body.ValueKind == JsonValueKind.Object) data = body.Clone();
                }
            }
            catch (JsonException) { }

            // An authoritative revocation code is reported as Revoked even on a success status.
            if (code is not null && CompetitiveRevocation.IsAuthoritativeAnchorCode(code))
                return new(AnchorTransportStatus.Revoked, code);
            if (response.IsSuccessStatusCode)
            {
                // An anchorId that is missing or does not parse becomes Guid.Empty; the server
                // timestamps are passed on as raw strings.
                return new(AnchorTransportStatus.Ok, code,
                    Guid.TryParse(Text(data, "anchorId"), out var anchorId) ? anchorId : Guid.Empty,
                    Text(data, "serverReceivedAtUtc"), Text(data, "serverSentAtUtc"));
            }
            // 401 is Unauthorized, and 409 with IDEMPOTENCY_CONFLICT is a conflict. Any other 4xx
            // except 408 and 429 is Rejected, so a 409 with another code is Rejected. 408, 429,
            // 5xx and anything else are Transient.
            return status switch
            {
                401 => new(AnchorTransportStatus.Unauthorized, code),
                409 when code == "IDEMPOTENCY_CONFLICT" => new(AnchorTransportStatus.IdempotencyConflict, code),
                >= 400 and < 500 and not 408 and not 429 => new(AnchorTransportStatus.Rejected, code),
                _ => new(AnchorTransportStatus.Transient, code)
            };
        }
        catch (Exception exception) when (exception is HttpRequestException ||
            (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Network failures and the timeout become Transient with the exception type name as
            // the code; cancellation by the caller propagates.
            return new(AnchorTransportStatus.Transient, exception.GetType().Name);
        }
    }

    /// <summary>
    /// The ValueKind check lets a default element, left when the body had no data object, return
    /// null instead of throwing.
    /// </summary>
    private static string? Text(JsonElement data, string name) =>
        data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
