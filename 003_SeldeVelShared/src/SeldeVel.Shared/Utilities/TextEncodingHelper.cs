using System.Text;

namespace SeldeVel.Shared.Utilities;

/// <summary>Text read from simulator memory or old stores: NUL-terminated UTF-8 and UTF-8 mis-read as Latin-1.</summary>
public static class TextEncodingHelper
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>Decodes UTF-8 bytes up to the first NUL inside <c>[offset, offset + length)</c>; length -1 reads to the end.</summary>
    public static string ReadNullTerminatedUtf8(byte[]? buffer, int offset = 0, int length = -1)
    {
        if (buffer is null || offset < 0 || offset >= buffer.Length) return string.Empty;
        var count = length < 0 ? buffer.Length - offset : Math.Min(length, buffer.Length - offset);
        var end = Array.IndexOf(buffer, (byte)0, offset, count);
        if (end >= 0) count = end - offset;
        return Encoding.UTF8.GetString(buffer, offset, count).Trim();
    }

    /// <summary>Repairs text whose UTF-8 bytes were decoded as Latin-1 (e.g. "SÃ£o Paulo"); other text is returned unchanged.</summary>
    public static string FixMojibake(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        if (text.IndexOf('\u00c3') < 0 && text.IndexOf('\u00c2') < 0) return text;
        if (text.Any(c => c > '\u00ff')) return text;
        try
        {
            return StrictUtf8.GetString(Encoding.Latin1.GetBytes(text));
        }
        catch (DecoderFallbackException)
        {
            return text;
        }
    }

    /// <summary>Display-safe text: mojibake repaired, control characters dropped, trimmed; null becomes empty.</summary>
    public static string Sanitize(string? text)
    {
        var fixedText = FixMojibake(text);
        return new string(fixedText.Where(c => !char.IsControl(c)).ToArray()).Trim();
    }
}
