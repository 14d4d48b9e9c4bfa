/*
 * Wraps one service reply as HTTP status, optional code string and optional JSON data; Success
 * means any 2xx status.
 */
namespace SeldeVel.TransferWorker;

using System.Text.Json;

public sealed record ApiEnvelope(int Status, string? Code, JsonElement? Data)
{
    public bool Success => Status is >= 200 and < 300;

    /// <summary>
    /// Returns null unless Data is a JSON object whose named property is a string, so numbers and
    /// nested objects also yield null.
    /// </summary>
    public string? DataString(string name)
    {
        if (Data is { ValueKind: JsonValueKind.Object } data
            && data.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        return null;
    }
}
