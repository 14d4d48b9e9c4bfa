/*
 * Checks a directory's observed file paths against a declared list of expected entries under one
 * scope, ignoring case. CompareDirectory rejects the whole input as invalid if any path is null,
 * duplicated or outside the scope prefix. Otherwise it reports required entries that were not
 * observed and observed paths that were never declared, each list sorted.
 */
using System.Collections.Concurrent;
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Shared.Contents;

public sealed record ContentScopeReference(
    string RelativePath,
    bool Required);

public sealed record ContentScopeComparison(
    bool ValidInput,
    IReadOnlyList<string> MissingRequired,
    IReadOnlyList<string> Unexpected);

public static class ContentClosedScopeComparer
{
    public static ContentScopeComparison CompareDirectory(
        string scope,
        IReadOnlyList<ContentScopeReference> expected,
        IReadOnlyList<string> observed)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(observed);
        if (!ContentManifestPathPolicy.IsValid(scope)) return Invalid();

        // The trailing slash means a path must lie beneath the scope: for scope "a", "a/x"
        // matches, but "ab/x" and "a" do not.
        var prefix = scope + "/";
        var references = new Dictionary<string, ContentScopeReference>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var reference in expected)
        {
            // Paths that differ only in case count as duplicates. One bad reference invalidates
            // the whole comparison instead of being skipped.
            if (reference is null || !InScope(reference.RelativePath)
                || !references.TryAdd(reference.RelativePath, reference))
            {
                return Invalid();
            }
        }

        var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in observed)
        {
            if (!InScope(path) || !actual.Add(path)) return Invalid();
        }

        // Absent optional references are not reported; only required ones can be missing.
        var missing = references.Values
            .Where(item => item.Required && !actual.Contains(item.RelativePath))
            .Select(item => item.RelativePath)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An observed path that matches an optional reference is not unexpected.
        var unexpected = actual
            .Where(path => !references.ContainsKey(path))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new ContentScopeComparison(true, missing, unexpected);

        bool InScope(string? path)
        {
            return path is not null
                && ContentManifestPathPolicy.IsValid(path)
                && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Invalid results carry empty lists, so empty lists alone do not mean a match; ValidInput must
    /// be checked.
    /// </summary>
    private static ContentScopeComparison Invalid() =>
        new(false, Array.Empty<string>(), Array.Empty<string>());
}

public sealed record ContentFileInspection(
    ContentFileObservation Observation,
    long? ObservedSizeBytes,
    string? ObservedSha256);
