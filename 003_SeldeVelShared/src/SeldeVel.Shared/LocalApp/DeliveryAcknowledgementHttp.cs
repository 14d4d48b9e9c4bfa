/*
 * Posts a saved-delivery acknowledgement for one outbox entry to the service origin the entry was
 * recorded for, and turns the exchange into a DeliveryAcknowledgementResult. Local checks on
 * origin and token come first and return before any request is made. The POST carries a bearer
 * token, an idempotency key and a no-store cache directive. The response is then screened in
 * order: final URI, status code, content type, a capped body read, strict UTF-8 decoding, bounded
 * JSON parsing, and finally the envelope and data fields. Timeouts and transport faults become
 * Retryable, while cancellation requested by the caller still propagates as an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// Interpretation of a delivery saved-ack HTTP response. Response is only set when the server
/// confirmed a known state ("saved", "expired" or "revoked") for the acknowledged delivery;
/// RetryAfter is only set for retriable server responses that carried a positive Retry-After.
/// </summary>
public sealed record DeliveryAcknowledgementResult(
    DeliveryAcknowledgementOutcome Outcome,
    DeliverySavedAcknowledgementDto? Response = null,
    TimeSpan? RetryAfter = null);

public static class DeliveryAcknowledgementHttp
{
    /// <summary>
    /// Bodies up to exactly 16384 bytes are accepted; one byte more makes the response
    /// InvalidResponse.
    /// </summary>
    const int MaxResponseBytes = 16 * 1024;

    /// <summary>
    /// Compares names ordinally, so "state" and "State" are distinct; only the object's own
    /// properties are checked, not nested ones, which is why root and data are checked separately.
    /// </summary>
    static bool HasDuplicateKeys(JsonElement element) =>
        element.EnumerateObject().Select(property => property.Name)
            .GroupBy(name => name, StringComparer.Ordinal).Any(group => group.Count() > 1);

    /// <summary>
    /// Sends one ack request and interprets the response: origin mismatch -> skipped, no token or
    /// 401 -> auth failure, redirect to another origin -> invalid, 408/429/5xx -> transport error
    /// with a sanitized RetryAfter, other non-2xx -> rejected, non-JSON / oversized / duplicate-key /
    /// wrong-id / unknown-state bodies -> invalid, otherwise acknowledged with the server's state.
    /// All reads share one token linked to the caller's, with the client's timeout as a safety net.
    /// </summary>
    public static async Task<DeliveryAcknowledgementResult> SendAsync(
        HttpClient http,
        string origin,
        string token,
        LocalActionOutbox.SavedDeliveryAck entry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(entry);
        cancellationToken.ThrowIfCancellationRequested();
        // entry.ServiceOrigin must be stored in this same normalized form, or every entry returns
        // UnboundService without being sent.
        origin = ApiServiceOrigin.Normalize(origin);
        if (entry.ServiceOrigin != origin)
            return new(DeliveryAcknowledgementOutcome.UnboundService);
        if (string.IsNullOrWhiteSpace(token))
            return new(DeliveryAcknowledgementOutcome.AuthenticationRequired);
        // One linked source with the timer started here covers both the send and the body reads
        // below, and catching at the end can tell a timeout from caller cancellation.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (http.Timeout != Timeout.InfiniteTimeSpan)
            timeoutCancellation.CancelAfter(http.Timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{origin}/api/social/deliveries/{entry.DeliveryId:D}/ack-saved");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The ack id is sent as the Idempotency-Key, so every resend of the same entry carries
            // the same key.
            request.Headers.TryAddWithoutValidation("Idempotency-Key", entry.Request.AckId.ToString("D"));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Content = JsonContent.Create(entry.Request);
            // Returning after the headers leaves the body unbuffered by the client, so the byte
            // cap below applies to the stream.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                timeoutCancellation.Token).ConfigureAwait(false);
            // After redirects the request URI holds the final address; GetLeftPart(Authority)
            // gives scheme, host and any non-default port, so a redirect to another host yields
            // InvalidResponse.
            if (response.RequestMessage?.RequestUri is { } finalUri &&
                finalUri.GetLeftPart(UriPartial.Authority) != origin)
                return new(DeliveryAcknowledgementOutcome.InvalidResponse);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new(DeliveryAcknowledgementOutcome.AuthenticationRequired);
            if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                or >= HttpStatusCode.InternalServerError)
            {
                // Retry-After may be a delta or an HTTP date; a date is turned into time remaining
                // from now, e.g. a date 30 s in the past gives -30 s.
                var retryDelta = response.Headers.RetryAfter?.Delta
                    ?? (response.Headers.RetryAfter?.Date is { } retryDate
                        ? retryDate - DateTimeOffset.UtcNow : default(TimeSpan?));
                // A null, zero or negative delay compares false here, so RetryAfter is left null.
                var retryAfter = retryDelta > TimeSpan.Zero ? retryDelta : null;
                return new(DeliveryAcknowledgementOutcome.Retryable, RetryAfter: retryAfter);
            }
            if (!response.IsSuccessStatusCode)
                return new(DeliveryAcknowledgementOutcome.Rejected);
            // MediaType excludes parameters such as charset; a missing Content-Type also fails.
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType,
                    "application/json", StringComparison.OrdinalIgnoreCase))
                return new(DeliveryAcknowledgementOutcome.InvalidResponse);
            await using var responseStream =
                await response.Content.ReadAsStreamAsync(timeoutCancellation.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                // Asking for at most the remaining allowance plus one byte exposes an oversized
                // body early: at 16380 bytes stored, 5 bytes are requested, and if all 5 arrive
                // the total of 16385 is rejected.
                var read = await responseStream.ReadAsync(
                    buffer.AsMemory(0,
                        (int)Math.Min(buffer.Length, MaxResponseBytes - body.Length + 1)),
                    timeoutCancellation.Token).ConfigureAwait(false);
                if (read == 0) break;
                if (body.Length + read > MaxResponseBytes)
                    return new(DeliveryAcknowledgementOutcome.InvalidResponse);
                body.Write(buffer, 0, read);
            }
            var bytes = body.ToArray();
            // A throwing UTF8Encoding makes invalid UTF-8 raise DecoderFallbackException before
            // parsing; the count itself is discarded.
            _ = new UTF8Encoding(false, true).GetCharCount(bytes);
            // Nesting deeper than 16 throws JsonException, handled below as InvalidResponse.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            // serverTimeUtc must parse with a zero offset but is not carried into the result, and
            // a deliveryId for a different delivery is refused.
            if (root.ValueKind != JsonValueKind.Object || HasDuplicateKeys(root) ||
                !root.TryGetProperty("success", out var js) ||
                js.ValueKind != JsonValueKind.True ||
                !root.TryGetProperty("serverTimeUtc", out var jt) ||
                jt.ValueKind != JsonValueKind.String ||
                !jt.TryGetDateTimeOffset(out var serverTimeUtc) ||
                serverTimeUtc.Offset != TimeSpan.Zero ||
                !root.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Object || HasDuplicateKeys(data) ||
                !data.TryGetProperty("deliveryId", out var jd) ||
                jd.ValueKind != JsonValueKind.String ||
                !jd.TryGetGuid(out var responseDeliveryId) || responseDeliveryId != entry.DeliveryId ||
                !data.TryGetProperty("state", out var jstate) ||
                jstate.ValueKind != JsonValueKind.String)
                return new(DeliveryAcknowledgementOutcome.InvalidResponse);
            // Matching is case-sensitive; any other string maps to null and so to InvalidResponse.
            var state = jstate.GetString() switch
            {
                "saved" => PersonalDeliveryState.Saved,
                "expired" => PersonalDeliveryState.Expired,
                "revoked" => PersonalDeliveryState.Revoked,
                _ => (PersonalDeliveryState?)null,
            };
            return state is { } savedState
                ? new(DeliveryAcknowledgementOutcome.Completed,
                    new DeliverySavedAcknowledgementDto
                    {
                        DeliveryId = responseDeliveryId,
                        State = savedState,
                    })
                : new(DeliveryAcknowledgementOutcome.InvalidResponse);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout fired; if the caller's own token was cancelled, the
            // filter lets the exception propagate.
            return new(DeliveryAcknowledgementOutcome.Retryable);
        }
        catch (HttpRequestException)
        {
            // Connection and protocol failures during the send leave the ack to be sent again.
            return new(DeliveryAcknowledgementOutcome.Retryable);
        }
        catch (IOException)
        {
            // A stream broken while the body is being read is treated the same way as a failed
            // send.
            return new(DeliveryAcknowledgementOutcome.Retryable);
        }
        catch (JsonException)
        {
            // Malformed JSON or nesting past the depth limit.
            return new(DeliveryAcknowledgementOutcome.InvalidResponse);
        }
        catch (DecoderFallbackException)
        {
            // Raised by the strict UTF-8 check before parsing.
            return new(DeliveryAcknowledgementOutcome.InvalidResponse);
        }
    }
}
