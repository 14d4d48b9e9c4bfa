/*
 * Produces a fixed byte form of a JSON value, so equal content gives equal bytes and equal hashes.
 * Write recurses through the element: it emits object properties sorted by name and keeps array
 * order and scalar values as they are. ToUtf8 runs Write into a memory buffer, and Sha256Hex
 * hashes those bytes into lowercase hex.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SeldeVel.Shared.Challenges;

public static class CanonicalJson
{
    public static void Write(Utf8JsonWriter writer, JsonElement value)
    {
        ArgumentNullException.ThrowIfNull(writer);
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // The ordinal sort ignores culture, so "B" comes before "a"; OrderBy is stable, so
                // duplicate names keep their source order and all of them are written.
                foreach (var property in value.EnumerateObject()
                    .OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) Write(writer, item);
                writer.WriteEndArray();
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }

    public static byte[] ToUtf8(JsonElement value)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        Write(writer, value);
        // The writer buffers its output, so without this flush ToArray could return incomplete
        // bytes.
        writer.Flush();
        return stream.ToArray();
    }

    public static string Sha256Hex(JsonElement value) =>
        Convert.ToHexString(SHA256.HashData(ToUtf8(value))).ToLowerInvariant();
}
