using System.Security.Cryptography;
using System.Text;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Identity of a setup's content as lower-case SHA-256 hex. The native text wins when there is
/// one (it is the file the game reads), then the native bytes; a setup with neither is hashed
/// from its sections, in a canonical order that ignores name case and dictionary order.
/// </summary>
public static class SetupContentHasher
{
    public static string Compute(SetupSnapshot snapshot, string? rawText)
    {
        if (!string.IsNullOrEmpty(rawText))
            return Hex(Encoding.UTF8.GetBytes(rawText));
        if (snapshot.RawBytes is { Length: > 0 } bytes)
            return Hex(bytes);

        var canonical = new StringBuilder();
        foreach (var (section, values) in (snapshot.Sections ?? []).OrderBy(s => s.Key.ToUpperInvariant(), StringComparer.Ordinal))
        {
            canonical.Append('[').Append(section.ToUpperInvariant()).Append("]\n");
            foreach (var (key, value) in values.OrderBy(v => v.Key.ToUpperInvariant(), StringComparer.Ordinal))
                canonical.Append(key.ToUpperInvariant()).Append('=').Append(value).Append('\n');
        }

        return Hex(Encoding.UTF8.GetBytes(canonical.ToString()));
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
