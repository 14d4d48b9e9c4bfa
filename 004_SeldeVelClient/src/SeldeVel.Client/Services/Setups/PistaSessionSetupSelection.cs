/*
 * Builds and resolves the setup choices a session can attach for the pista_motorsport simulator,
 * and stores the attached snapshots as one JSON file per session. List merges active library
 * setups with native files on disk. Read re-resolves a chosen candidate and returns null unless
 * its content hash still matches the one recorded at listing time. CloneNative rebuilds a snapshot
 * by re-parsing its raw bytes. PistaSessionSetupStore reads, validates and rewrites the
 * per-session file under a 16 MiB and 12-entry limit.
 */
using SeldeVel.Client.Localization;
using SeldeVel.Client.ViewModels;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

public static class PistaSessionSetupSelection
{
    /// <summary>
    /// Library entries come first, with Rank 100. File entries carry no rank and are skipped when
    /// their hash equals a library version's hash (ignoring case), so a file identical to a library
    /// version appears once, as the library entry.
    /// </summary>
    public static IReadOnlyList<SessionSetupCandidate> List(SetupLibraryService library)
    {
        var candidates = new List<SessionSetupCandidate>();
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var setup in library.ListActive("pista_motorsport", null, null))
        {
            var version = library.GetVersion(setup.ActiveVersionId);
            // A setup whose active version is missing is dropped and adds no hash, so a matching
            // file on disk will still be listed.
            if (version is null) continue;
            hashes.Add(version.ContentHash);
            candidates.Add(new SessionSetupCandidate
            { Title = setup.Name, Subtitle = setup.CarId, LibraryId = setup.Id, LibraryVersionId = version.Id,
              ContentHash = version.ContentHash, SourceLabel = Loc.T("diary.library"),
              Badge = Loc.T("diary.library"), Reason = Loc.T("diary.pista.manualReason"), Rank = 100 });
        }
        var connector = library.Registry.Get("pista_motorsport");
        var root = library.Paths.GetRoot("pista_motorsport");
        foreach (var file in connector.ListSetups(root, "", ""))
        {
            var snapshot = connector.ReadSetup(root, file.CarId, "", file.NativeName);
            if (snapshot is null) continue;
            // The same hasher runs again in Read, which lets the hash stored on the candidate be
            // rechecked later.
            var hash = SetupContentHasher.Compute(snapshot, snapshot.RawText);
            if (hashes.Contains(hash)) continue;
            candidates.Add(new SessionSetupCandidate
            { Title = file.NativeName, Subtitle = file.CarId, File = file, ContentHash = hash,
              ToolTip = file.FullPath, SourceLabel = Loc.T("setups.badgeFile"), Badge = Loc.T("setups.badgeFile"),
              Reason = Loc.T("diary.pista.manualReason") });
        }
        return candidates;
    }

    /// <summary>
    /// Both library ids take precedence over File. Any drift returns null rather than throwing: a
    /// missing setup, the wrong simulator, a version owned by another setup, or a changed hash.
    /// </summary>
    public static (SetupSnapshot Snapshot, string SourceKind, string Origin)? Read(
        SetupLibraryService library, SessionSetupCandidate candidate)
    {
        if (candidate.LibraryId is { } id && candidate.LibraryVersionId is { } versionId)
        {
            var setup = library.GetSetup(id);
            var version = library.GetVersion(versionId);
            // When the setup is missing, setup?.SimulatorId is null, which differs from the id, so
            // the method returns null.
            if (setup?.SimulatorId != "pista_motorsport" || version is null || version.SetupId != id
                || !string.Equals(version.ContentHash, candidate.ContentHash, StringComparison.OrdinalIgnoreCase))
                return null;
            // The car id is taken from the library setup, not from the snapshot.
            var snapshot = CloneNative(version.Snapshot, setup.CarId);
            return snapshot is null ? null : (snapshot, "Library", $"{setup.CarId} / {setup.Name}");
        }
        if (candidate.File is not { } file) return null;
        // The file is identified again from its full path instead of trusting the stored car and
        // name, then read fresh. A file edited after List fails the hash check.
        var identified = library.IdentifyNativeFile("pista_motorsport", file.FullPath);
        if (!identified.Ok || identified.Value is null) return null;
        var fresh = library.Registry.Get("pista_motorsport").ReadSetup(
            library.Paths.GetRoot("pista_motorsport"), identified.Value.CarId, "", identified.Value.NativeName);
        if (fresh is null || !string.Equals(SetupContentHasher.Compute(fresh, fresh.RawText), candidate.ContentHash,
            StringComparison.OrdinalIgnoreCase)) return null;
        return (fresh, "File", $"{identified.Value.CarId} / {identified.Value.NativeName}");
    }

    /// <summary>
    /// Returns null when there are no raw bytes or parsing fails. Otherwise the parsed copy takes
    /// carId when it is given, or else the source's NativeCarId, plus the source's RecordedAt.
    /// </summary>
    public static SetupSnapshot? CloneNative(SetupSnapshot snapshot, string? carId = null)
    {
        if (snapshot.RawBytes is null) return null;
        var clone = PistaSetupConnector.Parse(snapshot.RawBytes, snapshot.SetupName);
        if (clone is not null)
        {
            clone.NativeCarId = carId ?? snapshot.NativeCarId;
            clone.RecordedAt = snapshot.RecordedAt;
        }
        return clone;
    }
}

/// <summary>Native setup snapshots attached to a session.</summary>
public sealed class PistaSessionSetupStore
{
    /// <summary>
    /// Used only by ValidateStrict. SessionSetupJson does its own deserialization.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions StrictOptions =
        new() { PropertyNameCaseInsensitive = true };
    private readonly string _root;

    public PistaSessionSetupStore(string root) => _root = root;

    private string FilePath(Guid sessionId)
    {
        // For example, a valid id yields a 32-hex-digit "N" name plus ".json" under the root.
        if (!Path.IsPathFullyQualified(_root) || sessionId == Guid.Empty)
            throw new ArgumentException("An absolute root and session id are required.");
        return Path.Combine(_root, sessionId.ToString("N") + ".json");
    }

    public IReadOnlyList<SessionSetupEntry> Read(Guid sessionId)
    {
        var path = FilePath(sessionId);
        // A missing or whitespace-only file means the session has no attachments.
        if (!File.Exists(path)) return Array.Empty<SessionSetupEntry>();
        if (new FileInfo(path).Length > 16 * 1024 * 1024)
            throw new InvalidDataException("Session attachment file exceeds its limit.");
        var raw = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<SessionSetupEntry>();
        int count;
        // Validation runs as a separate pass before SessionSetupJson reads the text. The count
        // check after it turns silently dropped entries into an error.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new InvalidDataException("Expected a session attachment array.");
            count = ValidateStrict(document.RootElement);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or InvalidOperationException or NotSupportedException)
        { throw new InvalidDataException("Invalid session attachment file.", ex); }
        var entries = SessionSetupJson.Deserialize(raw);
        if (entries.Count != count) throw new InvalidDataException("Session attachment file has unreadable entries.");
        return entries;
    }

    /// <summary>
    /// An element that has a Snapshot or snapshot property is read as a wrapped SessionSetupEntry;
    /// any other element is read as a bare SetupSnapshot. The entry limit is checked only after
    /// every element has been deserialized.
    /// </summary>
    private static int ValidateStrict(System.Text.Json.JsonElement array)
    {
        var count = 0;
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new InvalidDataException("Session attachment entry is not an object.");
            var wrapped = item.TryGetProperty("Snapshot", out _) ||
                item.TryGetProperty("snapshot", out _);
            var snapshot = wrapped
                ? System.Text.Json.JsonSerializer.Deserialize<SessionSetupEntry>(
                    item.GetRawText(), StrictOptions)?.Snapshot
                : System.Text.Json.JsonSerializer.Deserialize<SetupSnapshot>(
                    item.GetRawText(), StrictOptions);
            if (snapshot is null)
                throw new InvalidDataException(wrapped
                    ? "Session attachment entry has no snapshot."
                    : "Session attachment entry is empty.");
            count++;
        }
        if (count > 12) throw new InvalidDataException("Session attachment file exceeds its entry limit.");
        return count;
    }

    /// <summary>
    /// Adding an existing Id does nothing, even at the limit, because the duplicate check runs
    /// first. Errors from Read propagate.
    /// </summary>
    public void Add(Guid sessionId, SessionSetupEntry entry)
    {
        var entries = Read(sessionId).ToList();
        if (entries.Any(e => e.Id == entry.Id)) return;
        if (entries.Count >= 12) throw new InvalidOperationException("Session attachment limit reached.");
        entries.Add(entry);
        Save(sessionId, entries);
    }

    /// <summary>
    /// Rewrites the file even when no entry matched, and creates one if none existed.
    /// </summary>
    public void Remove(Guid sessionId, Guid entryId) =>
        Save(sessionId, Read(sessionId).Where(e => e.Id != entryId).ToList());

    private void Save(Guid sessionId, IReadOnlyList<SessionSetupEntry> entries)
    {
        var path = FilePath(sessionId);
        Directory.CreateDirectory(_root);
        var text = SessionSetupJson.Serialize(entries);
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 16 * 1024 * 1024)
            throw new InvalidDataException("Session attachment file exceeds its limit.");
        // The unique temp file sits beside the target. A failed write therefore leaves the
        // previous file untouched, and the move replaces it.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp no longer exists, so this cleans up only after a
            // failure.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
