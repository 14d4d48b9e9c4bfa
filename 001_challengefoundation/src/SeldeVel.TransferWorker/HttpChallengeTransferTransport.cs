/*
 * Sends the challenge transfer calls as JSON or octet-stream HTTP requests to one service origin
 * and reduces every reply to an ApiEnvelope. Each public method builds a request through Build,
 * which adds bearer authorization and an optional gateway header. Each then hands it to SendAsync,
 * which reads the body regardless of status.
 */
namespace SeldeVel.TransferWorker;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;

public sealed class HttpChallengeTransferTransport : IChallengeTransferTransport
{
    private readonly HttpClient _client;
    private readonly Uri _origin;

    public HttpChallengeTransferTransport(HttpClient client, string serviceOrigin)
    {
        _client = client;
        // The origin string must be an absolute URI, or the constructor throws.
        _origin = new Uri(serviceOrigin);
    }

    public Task<ApiEnvelope> ReserveAsync(string idempotencyKey, long sizeBytes, string digestSha256, string bearerToken, CancellationToken cancellationToken, string format = Shared.Artifacts.LapArtifactCodec.Format)
    {
        var request = Build(HttpMethod.Post, "/api/artifact-uploads", bearerToken);
        // The caller's key is sent unchanged, so repeating a reservation with the same key repeats
        // the same request.
        request.Headers.Add("Idempotency-Key", idempotencyKey);
        request.Content = Json(JsonSerializer.Serialize(new
        {
            section = "challenge-entry",
            format,
            digestSha256,
            sizeBytes,
        }));
        return SendAsync(request, cancellationToken);
    }

    public Task<ApiEnvelope> UploadAsync(Guid artifactId, Func<Stream> content, long length, string bearerToken, CancellationToken cancellationToken)
    {
        var request = Build(HttpMethod.Put, $"/api/artifact-uploads/{artifactId:D}/content", bearerToken);
        // The content factory is called once per request, so every upload opens a fresh stream,
        // read in 64 KiB chunks.
        request.Content = new StreamContent(content(), 65_536);
        // The length is set explicitly rather than taken from the stream.
        request.Content.Headers.ContentLength = length;
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SendAsync(request, cancellationToken);
    }

    public Task<ApiEnvelope> GetArtifactAsync(Guid artifactId, string bearerToken, CancellationToken cancellationToken) =>
        SendAsync(Build(HttpMethod.Get, $"/api/artifacts/{artifactId:D}", bearerToken), cancellationToken);

    public Task<ApiEnvelope> RegisterSubmissionAsync(Guid attemptId, string bodyJson, string bearerToken, CancellationToken cancellationToken)
    {
        var request = Build(HttpMethod.Post, $"/api/attempts/{attemptId:D}/submissions", bearerToken);
        request.Content = Json(bodyJson);
        return SendAsync(request, cancellationToken);
    }

    private HttpRequestMessage Build(HttpMethod method, string path, string bearerToken)
    {
        // The paths start with a slash, so they replace any path part of the origin; only the
        // scheme, host and port are kept.
        var request = new HttpRequestMessage(method, new Uri(_origin, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        // The gateway header is added only when ReadClientKey returns a non-empty value.
        var gatewayKey = TestGateway.ReadClientKey();
        if (!string.IsNullOrEmpty(gatewayKey))
        {
            request.Headers.TryAddWithoutValidation("X-SeldeVel-Gateway-Key", gatewayKey);
        }

        return request;
    }

    private static StringContent Json(string body) => new(body, Encoding.UTF8, "application/json");

    private async Task<ApiEnvelope> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using (request)
        using (var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false))
        {
            // Error responses are parsed as well, so a failing status can still carry a code and
            // data.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                var code = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String
                    ? codeElement.GetString()
                    : null;
                // Clone is needed because the JsonDocument is disposed when this block ends; an
                // uncloned element would be unusable afterwards.
                JsonElement? data = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var dataElement) ? dataElement.Clone() : null;
                return new ApiEnvelope((int)response.StatusCode, code, data);
            }
            catch (JsonException)
            {
                // An empty or non-JSON body yields status only, so DataString returns null.
                // Network errors and timeouts are not caught here and reach the caller.
                return new ApiEnvelope((int)response.StatusCode, null, null);
            }
        }
    }
}
