/*
 * Maps PISTA track names to where each track image's native mip0 bytes live: payload file, offset,
 * byte count, SHA-256 and pixel size. The map is parsed from manifest JSON, usually the embedded
 * resource. The constructor reads the profile id, Steam build id, source files and entries. It
 * indexes the entries by track name, using Unicode NFC, trimming and a case-insensitive comparer.
 * Find answers only for simulator ids that SimulatorIdMap maps to pista_motorsport, and it
 * normalizes the query the same way. The catalog does not change after construction.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.PistaTrackImages;

/// <summary>
/// PISTA track texture manifest entry: where the native-size mip0 of a track image lives.
/// </summary>
internal sealed record PistaTrackImageEntry(
    string NativeId,
    string TrackName,
    string ResourceKey,
    string PayloadFile,
    long PayloadOffset,
    int Mip0Bytes,
    string Mip0Sha256,
    int Width,
    int Height);

/// <summary>
/// A payload source file with its size in bytes, as listed in the manifest.
/// </summary>
internal sealed record PistaSourceFile(string File, long Size);

internal sealed class PistaTrackImageCatalog
{
    public const string ResourceName = "SeldeVel.Client.Services.PistaTrackImages.pista-track-images.catalog.json";

    /// <summary>Max pixels for native mip0 preview.</summary>
    public const int MaxWidth = 2048;

    /// <summary>
    /// The height limit that pairs with MaxWidth for the mip0 preview.
    /// </summary>
    public const int MaxHeight = 1024;

    /// <summary>
    /// The lookup index; Entries keeps the manifest order.
    /// </summary>
    private readonly Dictionary<string, PistaTrackImageEntry> _byTrack;

    public string ProfileId { get; }

    public string SteamBuildId { get; }

    public IReadOnlyList<PistaSourceFile> Sources { get; }

    public IReadOnlyList<PistaTrackImageEntry> Entries { get; }

    /// <summary>
    /// Any missing property or wrong JSON kind throws from GetProperty or the typed getters, so a
    /// partial catalog is never built.
    /// </summary>
    public PistaTrackImageCatalog(string json)
    {
        using var d = JsonDocument.Parse(json);
        var root = d.RootElement;
        ProfileId = root.GetProperty("profileId").GetString()!;
        // The build id is a JSON number and is kept as its decimal string.
        SteamBuildId = root.GetProperty("steamBuildId").GetInt64().ToString();

        var sources = new List<PistaSourceFile>();
        foreach (var s in root.GetProperty("sources").EnumerateArray())
        {
            sources.Add(new PistaSourceFile(s.GetProperty("file").GetString()!, s.GetProperty("size").GetInt64()));
        }
        Sources = sources;

        var list = new List<PistaTrackImageEntry>();
        _byTrack = new Dictionary<string, PistaTrackImageEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in root.GetProperty("entries").EnumerateArray())
        {
            var entry = new PistaTrackImageEntry(
                e.GetProperty("nativeId").GetString()!,
                Normalize(e.GetProperty("trackName").GetString()!),
                e.GetProperty("resourceKey").GetString()!,
                e.GetProperty("payloadFile").GetString()!,
                e.GetProperty("payloadOffset").GetInt64(),
                e.GetProperty("mip0Bytes").GetInt32(),
                e.GetProperty("mip0Sha256").GetString()!,
                e.GetProperty("width").GetInt32(),
                e.GetProperty("height").GetInt32());
            list.Add(entry);
            // Add throws on a duplicate key. Two entries whose names differ only in case,
            // surrounding whitespace or Unicode composition make the constructor fail.
            _byTrack.Add(entry.TrackName, entry);
        }

        Entries = list;
    }

    public static PistaTrackImageCatalog LoadEmbedded()
    {
        var asm = typeof(PistaTrackImageCatalog).Assembly;
        // The name must match the embedded resource exactly; a null stream becomes an
        // InvalidOperationException.
        using var stream = asm.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("PISTA track image catalog resource missing.");
        using var reader = new StreamReader(stream);
        return new PistaTrackImageCatalog(reader.ReadToEnd());
    }

    public static bool IsPista(string? simulatorId) =>
        !string.IsNullOrWhiteSpace(simulatorId)
        && SimulatorIdMap.ToCatalogId(simulatorId) == "pista_motorsport";

    /// <summary>PISTA only; null when the PISTA texture is missing.</summary>
    public PistaTrackImageEntry? Find(string? simulatorId, string? trackName)
    {
        if (!IsPista(simulatorId) || string.IsNullOrWhiteSpace(trackName))
        {
            return null;
        }

        // The query is normalized like the stored names, so " Track A" finds "track a".
        return _byTrack.TryGetValue(Normalize(trackName), out var e) ? e : null;
    }

    /// <summary>
    /// NFC comes first so that composed and decomposed accents compare equal; then the string is
    /// trimmed.
    /// </summary>
    private static string Normalize(string s) => s.Normalize(NormalizationForm.FormC).Trim();
}
