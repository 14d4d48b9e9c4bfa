/*
 * Builds and caches PNG copies of track images by reading compressed pixels from a local game
 * installation. PrepareAsync maps track names to catalog entries and takes a snapshot of the
 * installation, whose fingerprint hashes the decoder version, profile, data folder, build id and
 * each source file's size and timestamp. A fingerprint change clears the ready map. Each distinct
 * image runs once per fingerprint, throttled by a shared semaphore. The run either reuses an
 * intact PNG and JSON sidecar pair, or reads, verifies, decodes and publishes a new one.
 * TryGetReadyPath answers only from that ready map. _gate guards the maps and the fingerprint, and
 * _publishGate serializes writes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.PistaTrackImages;

internal sealed record PistaSourceSnapshot(string DataDir, string Fingerprint);

internal sealed class PistaTrackImageCache
{
    public const int DecoderVersion = 1;
    public const int MaxParallelDecodes = 2;
    /// <summary>
    /// Cap of 8 MiB, applied both when publishing and when accepting an existing PNG.
    /// </summary>
    private const int MaxPngBytes = 8_388_608;
    private const int MaxMetaBytes = 4096;
    /// <summary>
    /// Created on first read with the embedded catalog, installation discovery and a Cache/Tracks
    /// folder under the local app settings directory. The setter replaces it.
    /// </summary>
    private static PistaTrackImageCache? _current;
    private readonly PistaTrackImageCatalog _catalog;
    private readonly Func<Launcher.PistaInstallation?> _installation;
    /// <summary>
    /// Maps Mip0Sha256 to a published PNG path, valid only for _currentFingerprint.
    /// </summary>
    private readonly Dictionary<string, string> _ready = new(StringComparer.Ordinal);
    /// <summary>
    /// The key is "fingerprint|sha", so the same image under different snapshots gets separate
    /// runs.
    /// </summary>
    private readonly Dictionary<string, Task<string?>> _inflight = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly object _publishGate = new();
    private readonly string _root;
    private string? _currentFingerprint;
    private int _sourceReads;

    public static PistaTrackImageCache Current
    {
        get => _current ??= new PistaTrackImageCache(
            PistaTrackImageCatalog.LoadEmbedded(), FindInstallation,
            Path.Combine(SeldeVel.Shared.LocalApp.LocalAppSettings.DirectoryPath, "Cache", "Tracks"));
        set => _current = value;
    }

    public int SourceReads => _sourceReads;

    public PistaTrackImageCache(PistaTrackImageCatalog catalog, Func<Launcher.PistaInstallation?> installation, string cacheTracksRoot)
    {
        _catalog = catalog;
        _installation = installation;
        _root = Path.GetFullPath(cacheTracksRoot);
    }

    public static Launcher.PistaInstallation? FindInstallation()
    {
        try
        {
            const string simulatorId = "pista_motorsport";
            var launchConfig = new Launcher.TitleLaunchStore().Get(simulatorId);
            // The first non-null source wins: setup root, then play tool path, then detected
            // install path, then Steam. Any exception gives null.
            return Launcher.PistaInstallationDiscovery.FromSetupRoot(new Setups.SetupPathSettingsStore().GetRoot(simulatorId))
                ?? Launcher.PistaInstallationDiscovery.FromManualPath(launchConfig.PlayTool?.Path)
                ?? Launcher.PistaInstallationDiscovery.FromManualPath(launchConfig.DetectedInstallPath)
                ?? Launcher.PistaInstallationDiscovery.FindSteam();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Never starts decoding. The path must already be recorded and the file must still exist.
    /// </summary>
    public string? TryGetReadyPath(string simulatorId, string trackName)
    {
        var entry = _catalog.Find(simulatorId, trackName);
        if (entry is null) return null;
        string? path;
        lock (_gate) _ready.TryGetValue(entry.Mip0Sha256, out path);
        return path is not null && File.Exists(path) ? path : null;
    }

    public async Task PrepareAsync(IEnumerable<(string SimulatorId, string TrackName)> tracks, CancellationToken ct)
    {
        // Unknown tracks are dropped and entries sharing an image hash collapse to one, so two
        // names using the same image decode once.
        var entries = tracks.Select(t => _catalog.Find(t.SimulatorId, t.TrackName))
            .Where(e => e is not null)
            .GroupBy(e => e!.Mip0Sha256)
            .Select(g => g.First())
            .ToList();
        if (entries.Count == 0) return;
        ct.ThrowIfCancellationRequested();
        PistaSourceSnapshot? snapshot;
        // The snapshot runs on the pool without the token. WaitAsync(ct) only stops the waiting.
        // Cancellation is rethrown, and any other failure counts as having no source.
        try { snapshot = await Task.Run(TakeSnapshot, CancellationToken.None).WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch { snapshot = null; }
        lock (_gate)
        {
            // Any change, including to or from null, empties _ready so no path from an older
            // source is returned.
            if (!string.Equals(_currentFingerprint, snapshot?.Fingerprint, StringComparison.Ordinal))
            {
                _currentFingerprint = snapshot?.Fingerprint;
                _ready.Clear();
            }
        }
        if (snapshot is null) return;
        // Cancelling here abandons the wait, but the coalesced runs keep going.
        await Task.WhenAll(entries.Select(e => Coalesced(e!, snapshot))).WaitAsync(ct).ConfigureAwait(false);
    }

    private Task<string?> Coalesced(PistaTrackImageEntry entry, PistaSourceSnapshot snapshot)
    {
        var key = snapshot.Fingerprint + "|" + entry.Mip0Sha256;
        lock (_gate)
        {
            // A second request for the same key joins the running task instead of starting
            // another.
            if (_inflight.TryGetValue(key, out var existing)) return existing;
            var task = Task.Run(() => RunAsync(entry, snapshot));
            _inflight[key] = task;
            // The continuation needs _gate, so the removal cannot run before this insertion's lock
            // is released.
            task.ContinueWith(_ => { lock (_gate) _inflight.Remove(key); }, TaskScheduler.Default);
            return task;
        }
    }

    private async Task<string?> RunAsync(PistaTrackImageEntry entry, PistaSourceSnapshot snapshot)
    {
        string? path = null;
        // The semaphore is static, so the two-decode limit applies across every cache instance.
        await DecodeGate.WaitAsync().ConfigureAwait(false);
        try { path = Prepare(entry, snapshot); } catch { }
        finally { DecodeGate.Release(); }
        lock (_gate)
        {
            // A result is recorded only if its snapshot is still current. A null result clears
            // that image's entry, and results from an older fingerprint are discarded.
            if (path is not null && snapshot.Fingerprint == _currentFingerprint) _ready[entry.Mip0Sha256] = path;
            else if (snapshot.Fingerprint == _currentFingerprint) _ready.Remove(entry.Mip0Sha256);
        }
        return path;
    }

    private PistaSourceSnapshot? TakeSnapshot()
    {
        // The whole body, including resolving the installation root, is caught as one unit:
        // any failure means no usable source.
        try { return TakeSnapshotCore(); } catch { return null; }
    }

    private PistaSourceSnapshot? TakeSnapshotCore()
    {
        var installation = _installation();
        if (installation is null) return null;
        // A build id that differs from the catalog's gives no snapshot. A missing build id is
        // accepted.
        if (installation.SteamBuildId is not null && installation.SteamBuildId != _catalog.SteamBuildId) return null;
        var dataDir = Path.GetFullPath(Path.Combine(installation.Root, "PISTAMotorsport_Data"));
        var fingerprint = new StringBuilder().Append(DecoderVersion).Append('|').Append(_catalog.ProfileId)
            .Append('|').Append(dataDir).Append('|').Append(installation.SteamBuildId);
        foreach (var source in _catalog.Sources)
        {
            var path = Path.Combine(dataDir, source.File);
            var info = new FileInfo(path);
            // A missing file, a size mismatch or a reparse point on any source gives no snapshot.
            if (!info.Exists || info.Length != source.Size || (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
            fingerprint.Append('|').Append(source.File).Append(':').Append(info.Length).Append(':')
                .Append(info.LastWriteTimeUtc.Ticks);
        }
        // The data dir itself must not be (or descend through) a reparse
        // point — all the per-file checks above are meaningless under one.
        if (HasLinkedAncestor(dataDir)) return null;
        // The fingerprint is the hex SHA-256 of text such as
        // "1|profile|dir|build|file:size:ticks".
        return new PistaSourceSnapshot(dataDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint.ToString()))));
    }

    /// <summary>
    /// Takes a full new snapshot, rescanning every source. A failed snapshot yields null, which
    /// never equals a fingerprint.
    /// </summary>
    private bool IsCurrent(PistaSourceSnapshot snapshot) => TakeSnapshot()?.Fingerprint == snapshot.Fingerprint;

    private string DestinationFor(PistaTrackImageEntry entry)
        => Path.Combine(_root, "pista", $"v{DecoderVersion}", _catalog.ProfileId, entry.Mip0Sha256 + ".png");

    private string? Prepare(PistaTrackImageEntry entry, PistaSourceSnapshot snapshot)
    {
        // Uses the same size rule as the decoder, so 512x256 needs 128*64*8 = 65536 bytes. Widths
        // that are not multiples of 4 reach the decoder, whose exception RunAsync swallows.
        if (entry.Width is <= 0 or > PistaTrackImageCatalog.MaxWidth || entry.Height is <= 0 or > PistaTrackImageCatalog.MaxHeight || entry.Mip0Bytes != (entry.Width / 4) * (entry.Height / 4) * 8)
            return null;
        var dest = DestinationFor(entry);
        // Rejects a profile id or hash that would place the file outside the pista folder.
        if (!IsUnder(dest, Path.Combine(_root, "pista"))) return null;
        // Verify before reading and again before publish; abort on a tripped cache.
        if (HasLinkedAncestor(_root) || HasLinkedAncestor(Path.GetDirectoryName(dest))) return null;
        if (IsIntact(dest, entry, snapshot))
        {
            // The reuse path reads no source data but still requires the snapshot to be current.
            return IsCurrent(snapshot) ? dest : null;
        }
        var payload = Path.GetFullPath(Path.Combine(snapshot.DataDir, entry.PayloadFile));
        // The payload must be a bare file name inside the data folder. "sub/x" fails because
        // GetFileName returns "x".
        if (!IsUnder(payload, snapshot.DataDir) || Path.GetFileName(payload) != entry.PayloadFile) return null;
        var mip = ReadMip0(payload, entry);
        if (mip is null) return null;
        var png = Bc1Decoder.EncodePng(Bc1Decoder.DecodeBgraFlipped(mip, entry.Width, entry.Height), entry.Width, entry.Height);
        mip = null;
        if (png.Length > MaxPngBytes) return null;
        // If the source changed during decoding, nothing is published.
        if (!IsCurrent(snapshot)) return null;
        lock (_publishGate)
        {
            Publish(dest, png, new Meta(DecoderVersion, _catalog.ProfileId, entry.Mip0Sha256, snapshot.Fingerprint,
                Convert.ToHexString(SHA256.HashData(png)), entry.Width, entry.Height));
        }
        // Reading the pair back catches a move that failed or a concurrent overwrite.
        return IsIntact(dest, entry, snapshot) ? dest : null;
    }

    private byte[]? ReadMip0(string path, PistaTrackImageEntry entry)
    {
        Interlocked.Increment(ref _sourceReads);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long end;
        // The addition is checked for overflow. A negative offset or a range past the end of the
        // file returns null, and a short read throws.
        try { end = checked(entry.PayloadOffset + entry.Mip0Bytes); }
        catch (OverflowException) { return null; }
        if (entry.PayloadOffset < 0 || end > stream.Length) return null;
        stream.Seek(entry.PayloadOffset, SeekOrigin.Begin);
        var data = new byte[entry.Mip0Bytes];
        stream.ReadExactly(data);
        // Returns null when the bytes' hash differs from the catalog hash.
        return string.Equals(Convert.ToHexString(SHA256.HashData(data)), entry.Mip0Sha256, StringComparison.OrdinalIgnoreCase) ? data : null;
    }

    private void Publish(string dest, byte[] png, Meta meta)
    {
        var dir = Path.GetDirectoryName(dest)!;
        if (HasLinkedAncestor(_root)) throw new IOException("Linked cache root.");
        Directory.CreateDirectory(dir);
        // Checked again after CreateDirectory, because creating it may add new path components.
        if (HasLinkedAncestor(dir)) throw new IOException("Linked cache directory.");
        // Unique temp names keep concurrent writers in the same folder apart.
        var unique = Guid.NewGuid().ToString("N");
        var tempPng = Path.Combine(dir, unique + ".png.tmp");
        var tempMeta = Path.Combine(dir, unique + ".json.tmp");
        try
        {
            File.WriteAllBytes(tempPng, png);
            File.WriteAllText(tempMeta, JsonSerializer.Serialize(meta));
            // The PNG moves first, so until the sidecar follows, the old sidecar's PngSha256 fails
            // to match and the pair is not treated as intact.
            File.Move(tempPng, dest, true);
            File.Move(tempMeta, Path.ChangeExtension(dest, ".json"), true);
        }
        finally
        {
            // After successful moves the temp files are gone, so this only clears leftovers from a
            // failure.
            foreach (var temp in new[] { tempPng, tempMeta }) try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    private bool IsIntact(string pngPath, PistaTrackImageEntry entry, PistaSourceSnapshot snapshot)
    {
        try
        {
            var png = new FileInfo(pngPath);
            var metaPath = Path.ChangeExtension(pngPath, ".json");
            var metaInfo = new FileInfo(metaPath);
            // Size bounds are checked before reading anything: the PNG must be 64 bytes to 8 MiB,
            // and the sidecar at most 4096 bytes.
            if (!png.Exists || png.Length < 64 || png.Length > MaxPngBytes || !metaInfo.Exists || metaInfo.Length > MaxMetaBytes) return false;
            // A reparse sidecar is an untrusted claim — never deserialized or hashed.
            if ((png.Attributes & FileAttributes.ReparsePoint) != 0 || (metaInfo.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            var meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(metaPath));
            // Every sidecar field must match the current decoder, profile, entry and snapshot.
            if (meta is null || meta.Decoder != DecoderVersion || meta.ProfileId != _catalog.ProfileId ||
                meta.Mip0Sha256 != entry.Mip0Sha256 || meta.Fingerprint != snapshot.Fingerprint ||
                meta.Width != entry.Width || meta.Height != entry.Height) return false;
            return string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(pngPath))), meta.PngSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // True when this path — or any existing ancestor up to its root — is
    // NTFS-reparse. Scanning each existing ancestor (not just the leaf) means a
    // reparse-point parent is also caught. Any error → caller treats as linked.
    private static bool HasLinkedAncestor(string? path)
    {
        try
        {
            // A null path makes GetFullPath throw, which returns true.
            var probe = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path!));
            // Walk up to the volume root.
            while (!string.IsNullOrEmpty(probe) && Path.GetDirectoryName(probe) is not null)
            {
                // Components that do not exist are skipped. The volume root itself is never
                // tested, because the loop ends when GetDirectoryName returns null.
                if (File.Exists(probe) || Directory.Exists(probe))
                    if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0) return true;
                probe = Path.GetDirectoryName(probe)!;
            }
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// The appended separator stops "C:\cacheX" counting as under "C:\cache". A path equal to the
    /// root is not under it.
    /// </summary>
    private static bool IsUnder(string path, string root)
        => Path.GetFullPath(path).StartsWith(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    private static readonly SemaphoreSlim DecodeGate = new(MaxParallelDecodes, MaxParallelDecodes);

    /// <summary>
    /// The JSON sidecar written beside each PNG and checked by IsIntact.
    /// </summary>
    private sealed record Meta(
        [property: JsonPropertyName("decoder")] int Decoder,
        [property: JsonPropertyName("profileId")] string ProfileId,
        [property: JsonPropertyName("mip0Sha256")] string Mip0Sha256,
        [property: JsonPropertyName("fingerprint")] string Fingerprint,
        [property: JsonPropertyName("pngSha256")] string PngSha256,
        [property: JsonPropertyName("width")] int Width,
        [property: JsonPropertyName("height")] int Height);
}
