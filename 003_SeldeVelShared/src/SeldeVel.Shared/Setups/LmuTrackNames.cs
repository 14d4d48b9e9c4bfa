namespace SeldeVel.Shared.Setups;

/// <summary>
/// LMU keeps setups in one folder per track, named differently from the track title a session
/// reports. These helpers move between the two with a folder → title map.
/// </summary>
public static class LmuTrackNames
{
    /// <summary>The title of a track folder, or the id itself when no title is known.</summary>
    public static string Display(string trackId, IReadOnlyDictionary<string, string> titles)
        => titles.TryGetValue(trackId, out var title) && !string.IsNullOrWhiteSpace(title) ? title : trackId;

    /// <summary>
    /// The setup folder a track id names: the id itself when it is a folder (on disk under
    /// <paramref name="root"/> or in the map), else the folder whose title it is; null when unknown.
    /// </summary>
    public static string? Folder(string trackId, IReadOnlyDictionary<string, string> titles, string? root)
    {
        if (string.IsNullOrWhiteSpace(trackId)) return null;
        var id = trackId.Trim();
        if (titles.ContainsKey(id)) return id;
        if (!string.IsNullOrWhiteSpace(root) && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && Directory.Exists(Path.Combine(root, id)))
            return id;
        foreach (var (folder, title) in titles)
        {
            if (string.Equals(title.Trim(), id, StringComparison.OrdinalIgnoreCase)) return folder;
        }

        return null;
    }

    /// <summary>The saved titles updated with the observed ones (observed wins).</summary>
    public static Dictionary<string, string> Merge(IReadOnlyDictionary<string, string> saved, IReadOnlyDictionary<string, string> observed)
    {
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, title) in saved) merged[folder] = title;
        foreach (var (folder, title) in observed) merged[folder] = title;
        return merged;
    }

    public static bool Same(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
        => left.Count == right.Count
           && left.All(entry => right.TryGetValue(entry.Key, out var title) && string.Equals(title, entry.Value, StringComparison.Ordinal));
}
