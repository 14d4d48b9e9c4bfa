/*
 * Checks that a game installation matches a known metadata catalog by SHA-256 hashing each file
 * listed in the catalog's SourceHashes under the root's PISTAMotorsport_Data folder and comparing
 * the result with the expected hex digest. VerifyAnyAsync tries catalogs in order and moves on
 * only after a hash mismatch. On success, each file's path, length and UTC write time are kept in
 * PistaVerifiedInstallation, so later callers can confirm through SourceFilesUnchanged that
 * nothing changed since. A failure is reported as a reason code plus the relative file that was
 * being checked.
 */
using System.Security.Cryptography;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

/// <summary>Outcome of verifying one candidate against the official installation root.</summary>
internal sealed record PistaInstallationCheck(
    PistaVerifiedInstallation? Installation,
    string? Failure,
    string? File);

/// <summary>
/// Proof that one game's active metadata file set matched its official
/// generation-time hashes, with the exact on-disk binding for later freshness.
/// </summary>
internal sealed class PistaVerifiedInstallation
{
    /// <summary>
    /// Size and write time are captured just before each file was hashed; freshness checks compare
    /// the disk against these values.
    /// </summary>
    private readonly IReadOnlyList<(string Path, long Length, DateTime WrittenUtc)> _files;

    internal PistaVerifiedInstallation(
        PistaMetadataCatalog catalog,
        string root,
        IReadOnlyList<(string Path, long Length, DateTime WrittenUtc)> files)
    {
        Catalog = catalog;
        Root = root;
        _files = files;
    }

    internal PistaMetadataCatalog Catalog { get; }

    internal string Root { get; }

    internal bool SourceFilesUnchanged()
    {
        try
        {
            // All is true for an empty list, so a catalog with no source hashes always counts as
            // unchanged.
            return _files.All(f =>
            {
                var info = new FileInfo(f.Path);
                return info.Exists && info.Length == f.Length && info.LastWriteTimeUtc == f.WrittenUtc;
            });
        }
        catch (IOException)
        {
            // An I/O or permission error while reading file metadata counts as a change rather
            // than propagating.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>Checks the user's files against every supported game's hash table.</summary>
internal static class PistaInstallationVerifier
{
    internal static async Task<PistaInstallationCheck> VerifyAnyAsync(
        string gameRoot,
        IReadOnlyList<PistaMetadataCatalog> profiles,
        CancellationToken cancellationToken = default)
    {
        // Returned as-is when profiles is empty.
        var last = new PistaInstallationCheck(null, "NoKnownProfile", null);
        foreach (var profile in profiles)
        {
            var check = await VerifyAsync(gameRoot, profile, cancellationToken).ConfigureAwait(false);
            last = check;
            // Only a hash mismatch lets the search continue. For example, if catalog A mismatches
            // and catalog B has a missing file, B's SourceMissing is returned and no further
            // catalogs are tried.
            if (check.Installation is not null || check.Failure != "HashMismatch")
            {
                return last;
            }
        }

        return last;
    }

    internal static async Task<PistaInstallationCheck> VerifyAsync(
        string gameRoot,
        PistaMetadataCatalog catalog,
        CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the catch blocks can name the file being read.
        string? relative = null;
        try
        {
            var root = Path.GetFullPath(gameRoot);
            var files = new List<(string, long, DateTime)>();
            foreach (var source in catalog.SourceHashes)
            {
                // Cancellation is not caught here, so OperationCanceledException reaches the
                // caller.
                cancellationToken.ThrowIfCancellationRequested();
                relative = source.Key;
                // Catalog keys use forward slashes and are converted to the platform separator.
                var path = Path.Combine(root, "PISTAMotorsport_Data", relative.Replace('/', Path.DirectorySeparatorChar));
                var pre = new FileInfo(path);
                if (!pre.Exists)
                {
                    return new PistaInstallationCheck(null, "SourceMissing", relative);
                }

                // Taken before hashing so a write during the read can be detected afterwards.
                var preLength = pre.Length;
                var preWritten = pre.LastWriteTimeUtc;
                await using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 64 * 1024,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
                if (!Convert.ToHexString(hash).Equals(source.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new PistaInstallationCheck(null, "HashMismatch", relative);
                }

                var post = new FileInfo(path);
                // A size or time change means the hashed bytes may not be the file now on disk.
                if (post.Length != preLength || post.LastWriteTimeUtc != preWritten)
                {
                    return new PistaInstallationCheck(null, "SourceChanged", relative);
                }

                files.Add((path, preLength, preWritten));
            }

            var installation = new PistaVerifiedInstallation(catalog, root, files);
            // A final pass catches a file that was altered after its own check while later files
            // were still being hashed.
            return installation.SourceFilesUnchanged()
                ? new PistaInstallationCheck(installation, null, null)
                : new PistaInstallationCheck(null, "SourceChanged", null);
        }
        catch (IOException)
        {
            return new PistaInstallationCheck(null, "ReadFailed", relative);
        }
        catch (UnauthorizedAccessException)
        {
            return new PistaInstallationCheck(null, "ReadFailed", relative);
        }
        catch (ArgumentException)
        {
            // Thrown for an invalid root or key, so no file name is reported.
            return new PistaInstallationCheck(null, "InvalidPath", null);
        }
    }
}
