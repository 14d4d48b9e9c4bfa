/*
 * Checks installed content against a manifest by hashing each listed file in turn and recording a
 * result for each entry, then reduces those results to one overall state. ScanAsync walks the
 * entries in manifest order and calls ScanEntryAsync for each. The first entry that is not Valid
 * fixes the overall state, while later entries are still scanned and recorded.
 */
using System.Security.Cryptography;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>How one manifest entry compared with the installed file.</summary>
public enum ContentIntegrityEntryParseResult
{
    Valid,
    InvalidPath,
    Missing,
    SizeMismatch,
    DigestMismatch,
    ReadError
}

/// <summary>
/// Code is a fixed text tag for each outcome; the observed digest and size stay null unless the
/// file was read.
/// </summary>
public sealed record ContentIntegrityEntryResult(
    string RelativePath,
    ContentIntegrityEntryParseResult Result,
    string Code,
    string? ObservedSha256,
    long? ObservedSizeBytes);

/// <summary>The scan's overall state (Pass only when every entry is valid) and each entry's result, in manifest order.</summary>
public sealed record ContentIntegrityScanResult(
    ContentIntegrityState Result,
    IReadOnlyList<ContentIntegrityEntryResult> EntryResults);

/// <summary>
/// Compares the installed Assetto Corsa content with a challenge's content manifest: every entry's file under the
/// install root must have the manifest's size and SHA-256. An optional entry may be absent; a present one must match.
/// </summary>
public static class ContentIntegrityScanner
{
    public static async Task<ContentIntegrityScanResult> ScanAsync(
        string rootDirectory,
        ContentManifestDto manifest,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var results = new List<ContentIntegrityEntryResult>(manifest.Entries.Count);
        // The state starts at Pass, so an empty manifest yields Pass with no entries.
        var state = ContentIntegrityState.Pass;
        foreach (var entry in manifest.Entries)
        {
            // Cancellation is checked between entries as well as during hashing.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await ScanEntryAsync(rootDirectory, entry, cancellationToken).ConfigureAwait(false);
            results.Add(result);
            // Only the first failure sets the state: for entries Valid, Missing and DigestMismatch
            // the result is Missing, though the digest mismatch is still listed.
            if (state == ContentIntegrityState.Pass && result.Result != ContentIntegrityEntryParseResult.Valid)
            {
                // SizeMismatch and DigestMismatch both map to Mismatch, and InvalidPath maps to
                // Unsupported.
                state = result.Result switch
                {
                    ContentIntegrityEntryParseResult.InvalidPath => ContentIntegrityState.Unsupported,
                    ContentIntegrityEntryParseResult.Missing => ContentIntegrityState.Missing,
                    ContentIntegrityEntryParseResult.ReadError => ContentIntegrityState.ReadError,
                    _ => ContentIntegrityState.Mismatch,
                };
            }
        }

        return new ContentIntegrityScanResult(state, results);
    }

    private static async Task<ContentIntegrityEntryResult> ScanEntryAsync(
        string rootDirectory,
        ContentManifestEntryDto entry,
        CancellationToken cancellationToken)
    {
        // A blank root marks every entry InvalidPath, as does a path that the manifest path policy
        // rejects, before any file is touched.
        if (string.IsNullOrWhiteSpace(rootDirectory) || !ContentManifestPathPolicy.IsValid(entry.RelativePath))
        {
            return new(entry.RelativePath, ContentIntegrityEntryParseResult.InvalidPath, "INVALID_PATH", null, null);
        }

        // Manifest paths use forward slashes and are converted to the platform separator.
        var path = Path.Combine(rootDirectory, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
        {
            // An absent optional file counts as Valid with code OPTIONAL_ABSENT, so it never fails
            // the scan.
            return entry.Required
                ? new(entry.RelativePath, ContentIntegrityEntryParseResult.Missing, "MISSING", null, null)
                : new(entry.RelativePath, ContentIntegrityEntryParseResult.Valid, "OPTIONAL_ABSENT", null, null);
        }

        string sha256;
        long size;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            size = stream.Length;
            // The digest is lowercase hex; the comparison below ignores case anyway.
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become ReadError; other exceptions propagate to the
            // caller.
            return new(entry.RelativePath, ContentIntegrityEntryParseResult.ReadError, "READ_ERROR", null, null);
        }

        // The whole file is hashed before the size check, so a size mismatch still reports both
        // observed values.
        if (size != entry.SizeBytes)
        {
            return new(entry.RelativePath, ContentIntegrityEntryParseResult.SizeMismatch, "SIZE_MISMATCH", sha256, size);
        }

        return string.Equals(sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase)
            ? new(entry.RelativePath, ContentIntegrityEntryParseResult.Valid, "MATCH", sha256, size)
            : new(entry.RelativePath, ContentIntegrityEntryParseResult.DigestMismatch, "DIGEST_MISMATCH", sha256, size);
    }
}
