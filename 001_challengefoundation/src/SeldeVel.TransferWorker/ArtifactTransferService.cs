/*
 * Extracts a GUID account id from the middle (payload) segment of a three-part, dot-separated
 * token, returning false instead of throwing on malformed input.
 */
using System.Text.Json;

namespace SeldeVel.TransferWorker;

public static class ArtifactTransferService
{
    /// <summary>
    /// Reads the account id (<c>sub</c>) from the session JWT's payload. The signature is the service's to check.
    /// </summary>
    public static bool TryReadJwtSubject(string token, out Guid subject)
    {
        subject = Guid.Empty;
        var parts = token.Split('.');
        if (parts.Length != 3) return false;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding Base64 decoding needs: a 10-character segment gets two '=' to
            // reach 12, while a multiple of four gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Convert.FromBase64String(payload));
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("sub", out var sub) && sub.ValueKind == JsonValueKind.String
                && Guid.TryParse(sub.GetString(), out subject) && subject != Guid.Empty;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            // Only decoding and JSON parse failures are swallowed here; any other exception
            // propagates.
            return false;
        }
    }
}
