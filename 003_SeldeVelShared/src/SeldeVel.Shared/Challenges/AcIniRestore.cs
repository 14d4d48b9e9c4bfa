namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Restores a prepared Assetto Corsa launch file by keys, never by ordering repair.
///
/// SeldeVel rewrites the user's INI during the session and the user can edit it too. Restoring the
/// whole original bytes would discard that later legitimate content, so the decision is per managed key:
///
///   * a key we wrote, still exactly as we wrote it, goes back to what it was before (or out, if we
///     added it);
///   * a key we wrote that has since been changed stays as it is now;
///   * a key that SeldeVel never wrote is not ours to touch, whatever it currently contains.
/// </summary>
public static class AcIniRestore
{
    /// <param name="original">The INI the launch found, before preparation.</param>
    /// <param name="prepared">The INI preparation wrote. Equal to <paramref name="original"/> when
    /// nothing was prepared.</param>
    /// <param name="current">The INI now on disk.</param>
    /// <returns>The text to put back, or <c>null</c> when there is no key-level way to tell what the
    /// user has since chosen — the caller restores nothing rather than guessing.</returns>
    public static string? Merge(string original, string prepared, string current)
    {
        var before = AcIni.Parse(original);
        var ours = AcIni.Parse(prepared);
        var now = AcIni.Parse(current);

        // A key is managed when preparation added it, removed it or changed its value. For
        // example, original A=1 and prepared A=2 makes A managed, and so does a key B that only
        // the prepared file has.
        var managed = ours.Keys.Concat(before.Keys).Distinct()
            .Where(key => !before.TryGetValue(key, out var value)
                          || !ours.TryGetValue(key, out var ourValue)
                          || value != ourValue)
            .ToArray();

        // No key differs: the file we wrote is the file there was, so there is nothing to undo.
        // If instead it differs only in line layout, key restoration cannot repair that — and
        // silently keeping prepared bytes for it would be a rewrite this path exists to avoid.
        if (managed.Length == 0 && !string.Equals(original, prepared, StringComparison.Ordinal))
            return null;

        var edits = new List<LaunchConfigurationEdit>();
        var removals = new List<(string Section, string Key)>();

        foreach (var key in managed)
        {
            // Only a key still exactly as preparation left it (or still absent, if preparation
            // removed it) is ours to restore.
            if (!(ours.TryGetValue(key, out var ourValue)
                    ? now.TryGetValue(key, out var nowValue) && nowValue == ourValue
                    : !now.ContainsKey(key)))
                continue;

            // A key that existed before gets its original value back. A key that preparation added
            // is removed instead.
            if (before.TryGetValue(key, out var originalValue))
                edits.Add(new LaunchConfigurationEdit("", key.Section, key.Key, originalValue));
            else
                removals.Add(key);
        }

        // If Apply returns null, or returns empty text while edits are pending, the merge fails
        // rather than restoring nothing.
        var restored = edits.Count == 0 ? current : AcIni.Apply(current, edits) ?? string.Empty;
        if (edits.Count > 0 && restored.Length == 0)
            return null;

        // Removals run on the text after the edits, so they never undo an edit.
        foreach (var (section, key) in removals)
            restored = RemoveKey(restored, section, key);

        // Verify the whole result, not just the edits — a merge that only looks right is a rewrite.
        var result = AcIni.Parse(restored);
        foreach (var edit in edits)
        {
            if (!result.TryGetValue((edit.Section, edit.Key), out var value) || value != edit.Value)
                return null;
        }

        foreach (var removed in removals)
        {
            if (result.ContainsKey(removed))
                return null;
        }

        var touched = edits.Select(edit => (edit.Section, edit.Key))
            .Concat(removals)
            .ToHashSet();

        // Every key the user has now and that was not restored must survive with the same value.
        foreach (var (key, value) in now)
        {
            if (touched.Contains(key))
                continue;
            if (!result.TryGetValue(key, out var keptValue) || keptValue != value)
                return null;
        }

        // The merge must not bring in any key that is neither in the current file nor one it
        // restored.
        if (result.Keys.Any(key => !now.ContainsKey(key) && !touched.Contains(key)))
            return null;

        return restored;
    }

    /// Removes every live <c>key=value</c> line for the key in the given section; commented lines stay.
    private static string RemoveKey(string text, string section, string key)
    {
        // If any CRLF appears, every line is rejoined with CRLF, so mixed line endings come out
        // uniform.
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        var current = "";

        for (var index = 0; index < lines.Count; index++)
        {
            var trimmed = lines[index].Trim();

            // This needs length greater than 1, so a lone "[" is not a header. "[]" gives the
            // empty section name, the same as lines before the first header.
            if (trimmed.Length > 1 && trimmed[0] == '[' && trimmed[^1] == ']')
            {
                current = trimmed[1..^1].Trim().ToUpperInvariant();
                continue;
            }

            var equals = trimmed.IndexOf('=');
            // The section is compared after upper-casing, so callers must pass it in
            // upper-invariant form. Lines with no '=' or a leading '=' are skipped.
            if (current != section || equals <= 0)
                continue;

            if (trimmed[0]is '#' or ';')
                continue;

            if (string.Equals(trimmed[..equals].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                // Stepping back keeps the shifted line from being skipped, so duplicate keys are
                // all removed.
                lines.RemoveAt(index);
                index--;
            }
        }

        // A trailing newline survives because Split leaves an empty last element.
        return string.Join(newline, lines);
    }
}
