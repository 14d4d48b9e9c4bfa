using System.Text;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Reads one file out of an Assetto Corsa car's packed <c>data.acd</c>. The archive is a list of
/// entries (name length, name, character count, one 32-bit cell per character); each character is
/// shifted by a key that the game derives from the car folder name.
/// </summary>
public static class AssettoCorsaAcdReader
{
    public static string? TryReadEntry(string acdPath, string fileName)
    {
        try
        {
            if (!File.Exists(acdPath)) return null;
            var folder = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(acdPath)));
            if (string.IsNullOrEmpty(folder)) return null;
            var key = CreateKey(folder);

            using var reader = new BinaryReader(File.OpenRead(acdPath));
            var stream = reader.BaseStream;
            // Newer archives open with a -1111 marker and one more word.
            if (stream.Length >= 8 && reader.ReadInt32() == -1111) reader.ReadInt32();
            else stream.Position = 0;

            while (stream.Length - stream.Position >= 8)
            {
                var nameLength = reader.ReadInt32();
                if (nameLength <= 0 || nameLength > stream.Length - stream.Position) return null;
                var name = Encoding.ASCII.GetString(reader.ReadBytes(nameLength));
                var length = reader.ReadInt32();
                if (length < 0 || length * 4L > stream.Length - stream.Position) return null;
                if (!name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    stream.Seek(length * 4L, SeekOrigin.Current);
                    continue;
                }

                var chars = new byte[length];
                for (var i = 0; i < length; i++)
                    chars[i] = unchecked((byte)(reader.ReadInt32() - key[i % key.Length]));
                return Encoding.UTF8.GetString(chars);
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Eight folder-name checksums, each cut to a byte, joined with '-'.</summary>
    internal static string CreateKey(string folder)
    {
        var id = folder.ToLowerInvariant();
        var n = id.Length;
        int k1 = 0;
        foreach (var c in id) k1 += c;

        int k2 = 0;
        for (var i = 0; i < n - 1; i += 2) k2 = k2 * id[i] - id[i + 1];

        int k3 = 0;
        for (var i = 1; i < n - 3; i += 3)
        {
            k3 *= id[i];
            k3 /= id[i + 1] + 27;
            k3 += -27 - id[i - 1];
        }

        int k4 = 0x1683;
        for (var i = 1; i < n; i++) k4 -= id[i];

        int k5 = 0x42;
        for (var i = 1; i < n - 4; i += 4) k5 = unchecked((id[i] + 15) * k5 * (id[i - 1] + 15) + 22);

        int k6 = 0x65;
        for (var i = 0; i < n - 2; i += 2) k6 -= id[i];

        int k7 = 0xab;
        for (var i = 0; i < n - 2; i += 2) k7 %= id[i];

        int k8 = 0xab;
        for (var i = 0; i < n - 1; i++) k8 = k8 / id[i] + id[i + 1];

        return string.Join('-', new[] { k1, k2, k3, k4, k5, k6, k7, k8 }.Select(k => (k & 0xff).ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
}
