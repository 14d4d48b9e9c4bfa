/*
 * Finds, reads, validates and writes PISTA setup JSON files stored as one folder per car under a
 * chosen absolute root. Parse is the shared gate: it accepts only a small file whose root holds a
 * single setupGuardados array of id/valor rows, and it produces a snapshot that keeps the exact
 * bytes. ListSetups, ReadSetup and WriteSetup all go through Parse. Every path is built by Resolve
 * from checked segments and is refused when it, or any existing ancestor, is a reparse point. Any
 * non-empty track id is refused, because these files are organised by car only.
 */
using System.Buffers.Binary;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.DTOs;
namespace SeldeVel.Shared.Setups;
/// <summary>Conecta con Setups compatibles de PISTA Motorsport en {Raíz}\{Car}\{Setup}.json.</summary>
public sealed class PistaSetupConnector : ISetupConnector
{
    /// <summary>
    /// Upper size limit of 1 MiB (1048576 bytes), used both when reading a file and when parsing;
    /// empty input is rejected too.
    /// </summary>
    public const int MaximumBytes = 1048576;

    public string SimulatorId => "pista_motorsport";
    public string DisplayName => "PISTA Motorsport";
    public SetupConnectorStatus Status => SetupConnectorStatus.Available;
    public IReadOnlyList<string> NativeExtensions { get; } = new[] { ".json" };
    public string GetDefaultRootHint() => string.Empty;

    public IReadOnlyList<NativeSetupFileInfo> ListSetups(string rootPath, string carId, string trackId)
    {
        var files = new List<NativeSetupFileInfo>();
        // A track filter never matches, so an empty list is returned instead of an error.
        if (!string.IsNullOrEmpty(trackId)) return files;
        try
        {
            var root = SafeRoot(rootPath);
            if (!Directory.Exists(root)) return files;
            // Without a car id, every car folder under the root is scanned; with one, only that
            // folder is.
            var directories = string.IsNullOrEmpty(carId) ? Directory.GetDirectories(root) : new[] { Path.Combine(root, SafeSegment(carId)) };
            foreach (var directory in directories)
            {
                if (!Directory.Exists(directory) || HasReparsePoint(directory)) continue;
                foreach (var path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
                {
                    var car = Path.GetFileName(directory);
                    // Sólo se listan archivos que sean setups nativos válidos del coche.
                    if (ReadSetup(root, car, "", Path.GetFileName(path)) is null) continue;
                    var info = new FileInfo(path);
                    files.Add(new NativeSetupFileInfo { NativeName = Path.GetFileNameWithoutExtension(path), FullPath = path, CarId = car, LastWriteUtc = info.LastWriteTimeUtc, LengthBytes = info.Length });
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        // I/O, permission and path errors end the scan and return the setups gathered so far,
        // sorted ordinally by car and then by name.
        return files.OrderBy(f => f.CarId, StringComparer.Ordinal).ThenBy(f => f.NativeName, StringComparer.Ordinal).ToList();
    }

    public SetupSnapshot? ReadSetup(string rootPath, string carId, string trackId, string nativeName)
    {
        if (!string.IsNullOrEmpty(trackId)) return null;
        try
        {
            var path = Resolve(rootPath, carId, nativeName);
            // The check runs before opening, so a linked file or folder is treated as missing.
            if (HasReparsePoint(path)) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length <= 0 || stream.Length > MaximumBytes) return null;
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            var parsed = Parse(bytes, Path.GetFileNameWithoutExtension(path));
            // The car id comes from the requested folder, not from the file contents.
            if (parsed is not null) parsed.NativeCarId = carId;
            return parsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public void WriteSetup(string rootPath, string carId, string trackId, string libraryName, SetupSnapshot payload, string? rawText = null)
    {
        if (!string.IsNullOrEmpty(trackId)) throw new ArgumentException("PISTA setups do not identify a track.", nameof(trackId));
        // Raw bytes take precedence over rawText, which takes precedence over payload.RawText; an
        // empty result fails Parse below.
        var bytes = payload.RawBytes ?? Encoding.UTF8.GetBytes(rawText ?? payload.RawText ?? "");
        var parsed = Parse(bytes, libraryName) ?? throw new InvalidDataException("A valid native PISTA setup is required.");
        // The snapshot's sections must equal exactly what its bytes parse to, so only the bytes
        // decide what reaches disk; edited section values alone cannot.
        if (payload.Sections.Count != 1 || !payload.Sections.TryGetValue("setupGuardados", out var values) ||
            values.Count != parsed.Sections["setupGuardados"].Count ||
            values.Any(p => !parsed.Sections["setupGuardados"].TryGetValue(p.Key, out var v) || v != p.Value))
        {
            throw new InvalidDataException("Edited parameters cannot be applied without verified native ranges.");
        }
        var path = Resolve(rootPath, carId, libraryName);
        if (HasReparsePoint(path)) throw new IOException("Linked setup paths are not supported.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix keeps the temporary name unique beside the target.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
                // Se escribe completo en un temporal antes de moverlo al destino, sin exponer un archivo parcial.
            }
            // Because overwrite is false, an existing setup with the same name raises IOException,
            // and the finally block then removes the temporary file.
            File.Move(temp, path, false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static SetupSnapshot? Parse(byte[] bytes, string name)
    {
        // Zero-length or oversize input is refused before any decoding.
        if (bytes.Length is <= 0 or > MaximumBytes) return null;
        try
        {
            var start = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
            // Strict UTF-8 decoding throws DecoderFallbackException on invalid bytes; it is caught
            // below and turned into null.
            var text = new UTF8Encoding(false, true).GetString(bytes, start, bytes.Length - start);
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 });
            // The root must be an object with exactly one property, setupGuardados, and that
            // property must hold an array.
            if (document.RootElement.ValueKind != JsonValueKind.Object || document.RootElement.EnumerateObject().ToArray() is not [{ Name: "setupGuardados" } property] || property.Value.ValueKind != JsonValueKind.Array)
                return null;
            var rows = property.Value;
            // The array must hold between 1 and 256 rows.
            if (rows.GetArrayLength() is < 1 or > 256)
                return null;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in rows.EnumerateArray())
            {
                // Sólo este esquema habilita la escritura genérica; otras claves no se interpretan como setup.
                if (row.ValueKind != JsonValueKind.Object || row.EnumerateObject().ToArray() is not [var first, var second] || first.Name == second.Name || !row.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || !row.TryGetProperty("valor", out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
                    return null;
                // Each row has passed the check above: exactly two distinct properties, id as a
                // string and valor as a finite number. Keys must be 1 to 128 characters, free of
                // control characters and unique. The value is stored as its raw JSON text, so
                // "2.50" stays "2.50".
                var key = id.GetString()!;
                if (key.Length is < 1 or > 128 || key.Any(char.IsControl) || !values.TryAdd(key, value.GetRawText()))
                    return null;
            }
            var snapshot = new SetupSnapshot
            {
                SetupName = name,
                RawBytes = bytes.ToArray(),
                RawText = text,
                Sections = new Dictionary<string, Dictionary<string, string>> { ["setupGuardados"] = values }
            };
            // FrontBrakeBias is filled only when setupRepartoFreno parses to a value from 0 to
            // 100, such as 56.5; otherwise it is left unset.
            if (values.TryGetValue("setupRepartoFreno", out var bias) && float.TryParse(bias, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) && percent is >= 0 and <= 100)
                snapshot.FrontBrakeBias = percent;
            return snapshot;
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException) { return null; }
    }

    private static string Resolve(string root, string car, string name)
    {
        name = SafeSegment(name);
        // The extension is added only when absent, in any letter case, so "Race" becomes
        // "Race.json" and "Race.JSON" stays as it is.
        if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) name += ".json";
        return Path.Combine(SafeRoot(root), SafeSegment(car), name);
    }

    private static string SafeRoot(string root)
    {
        // Only a fully qualified root is accepted, and it is then normalised with GetFullPath.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)) throw new ArgumentException("Select an absolute setup root.");
        root = Path.GetFullPath(root);
        if (HasReparsePoint(root)) throw new IOException("Linked setup roots are not supported.");
        return root;
    }

    private static string SafeSegment(string value)
    {
        // Each segment must be a single file name: no separators, no "." or "..", no control,
        // wildcard or other reserved characters, and no trailing dot or space.
        if (string.IsNullOrWhiteSpace(value) || value is "." or ".." || value.EndsWith('.') || value.EndsWith(' ') ||
            value.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c)))
        {
            throw new ArgumentException("Invalid setup path segment.");
        }
        // Reserved device names are checked on the text before the first dot: "nul.json" and
        // "COM1.json" are refused, while "COMA" is allowed because its fourth character is not a
        // digit.
        var device = value.Split('.')[0].ToUpperInvariant();
        if (device is "CON" or "PRN" or "AUX" or "NUL" || (device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && char.IsDigit(device[3])))
        {
            throw new ArgumentException("Reserved setup name.");
        }
        return value;
    }

    private static bool HasReparsePoint(string path)
    {
        // Walks from the path up to its root, skipping parts that do not exist yet, so a new
        // file's path is judged by its existing ancestors.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                return true;
            }
        }
        return false;
    }
}
