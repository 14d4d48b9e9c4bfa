/*
 * Writes, reads and deletes a launch's competition authorization file, sealed with a SHA-256
 * digest over its compact JSON form. WriteAsync validates the document, computes the digest with
 * Digest cleared, and publishes it through a uniquely named temporary file that is flushed,
 * restricted to the current user and then moved into place without overwriting. Read accepts a
 * file only if it is present, within the size limit, user-restricted, of the current schema and
 * version, carries a digest that matches, re-serializes to exactly the stored bytes, and passes
 * Validate. WriteAsync relies on Read to treat an identical existing file as success, and Retire
 * removes both the published file and leftover temporaries.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Represents the current protocol-2 competition authorization document. Version 1 is deliberately
/// not accepted for launch, status or live-view decisions.
/// </summary>
public sealed record CompetitiveAuthorizationDocument {
    /// <summary>
    /// Read rejects any file whose Schema or Version differs from these two constants.
    /// </summary>
    public const string SchemaName = "seldevel.competition-launch-authorization";
    public const int CurrentVersion = 2;
    public required string Schema { get; init; }
    public required int Version { get; init; }
    public required Guid LaunchId { get; init; }
    public required Guid OwnerUserId { get; init; }
    public required JsonElement AgentAuthorization { get; init; }

    /// <summary>SHA-256 over this document with <c>Digest</c> absent/null, encoded as lowercase Base16.</summary>
    public string? Digest { get; init; }

    /// <summary>
    /// Clone detaches the element from the JsonDocument it came from, so the document stays usable
    /// after the caller disposes that source.
    /// </summary>
    public static CompetitiveAuthorizationDocument Create(Guid launchId, Guid ownerUserId, JsonElement agentAuthorization) =>
        new() { Schema = SchemaName, Version = CurrentVersion, LaunchId = launchId, OwnerUserId = ownerUserId, AgentAuthorization = agentAuthorization.Clone() };

    /// <summary>Bundle parsed from <see cref="AgentAuthorization"/>, or null when it cannot be parsed.</summary>
    public AgentAuthorizationBundle? Bundle => AgentAuthorizationBundle.TryParse(AgentAuthorization);
}

/// <summary>
/// Read returns every code here except Ok with a null document.
/// </summary>
public enum CompetitiveAuthorizationReadCode { Ok, Missing, TooLarge, NotRestrictedToUser, Malformed, UnsupportedVersion, Incomplete, DigestMismatch, Unreadable }
public sealed record CompetitiveAuthorizationReadResult(CompetitiveAuthorizationReadCode Code, CompetitiveAuthorizationDocument? Document) {
    public bool IsOk => Code == CompetitiveAuthorizationReadCode.Ok;
}

public static class CompetitiveAuthorizationFile
{
    public const string FileName = "authorization.json";
    private const int MaxBytes = 256 * 1024;

    /// <summary>
    /// Web defaults give camelCase names; omitting nulls means a document whose Digest is null
    /// serializes with no digest property, which is the form the digest is computed over.
    /// </summary>
    private static readonly JsonSerializerOptions Canonical = new(JsonSerializerDefaults.Web) {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string PathFor(string launchDirectory) => Path.Combine(launchDirectory, FileName);

    /// <summary>Lowercase hex SHA-256 of the canonical serialization of the document with <c>Digest</c> cleared.</summary>
    public static string ComputeDigest(CompetitiveAuthorizationDocument document) {
        // Clearing Digest first makes the hash independent of any digest already stored in the
        // document.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Normalize(document with { Digest = null }), Canonical);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static CompetitiveAuthorizationDocument Normalize(CompetitiveAuthorizationDocument document) =>
        document;

    /// <summary>Returns <paramref name="document"/>'s deterministic digest.</summary>
    public static string SealedDigest(CompetitiveAuthorizationDocument document) =>
        ComputeDigest(document);

    /// <summary>
    /// Writes the launch-owned authorization atomically. If an identical file already exists,
    /// this returns its digest without rewriting it.
    /// </summary>
    public static async Task<string> WriteAsync(string launchDirectory, CompetitiveAuthorizationDocument document,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(document);
        var rejected = Validate(document);
        // The message names the first field that failed Validate.
        if (rejected is not null) throw new ArgumentException($"The competition authorization is incomplete: {rejected}", nameof(document));
        var normalized = Normalize(document with { Digest = null });
        // The sealed copy differs from the input only by its Digest.
        var sealed_ = normalized with { Digest = ComputeDigest(normalized) };
        Directory.CreateDirectory(launchDirectory);
        var path = PathFor(launchDirectory);
        if (File.Exists(path)) {
            var existing = Read(path);
            // An existing file that fails any Read check, or holds a different digest, leads to
            // the exception below rather than being replaced.
            if (existing is { IsOk: true, Document.Digest: var digest } && digest == sealed_.Digest) return sealed_.Digest!;
            throw new InvalidOperationException("This launch already holds a different competition authorization.");
        }

        // A random suffix keeps concurrent writers from sharing a temporary file, and the leading
        // dot plus file name prefix lets Retire find leftovers.
        var temporary = System.IO.Path.Combine(launchDirectory, $".{FileName}.{Guid.NewGuid():N}.tmp");
        try {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.WriteThrough | FileOptions.Asynchronous)) {
                var write = stream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(sealed_, Canonical), cancellationToken);
                await write.ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Write-through plus a flush to disk make the contents durable before the move
                // publishes them.
                stream.Flush(flushToDisk: true);
            }

            LocalFileSecurity.RestrictToCurrentUser(temporary);
            // overwrite: false makes the move fail if another writer published a file in the
            // meantime.
            File.Move(temporary, path, overwrite: false);
        } finally {
            // Runs only when the move did not happen, so a failed write leaves no temporary
            // behind.
            if (File.Exists(temporary)) File.Delete(temporary);
        }

        return sealed_.Digest!;
    }

    /// <summary>
    /// Checks run cheapest first: existence, size and permissions before any bytes are read.
    /// </summary>
    public static CompetitiveAuthorizationReadResult Read(string path) {
        try {
            if (!File.Exists(path)) return new(CompetitiveAuthorizationReadCode.Missing, null);
            var info = new FileInfo(path);
            if (info.Length > MaxBytes) return new(CompetitiveAuthorizationReadCode.TooLarge, null);
            if (!LocalFileSecurity.IsRestrictedToCurrentUser(path)) return new(CompetitiveAuthorizationReadCode.NotRestrictedToUser, null);
            var bytes = File.ReadAllBytes(path);
            CompetitiveAuthorizationDocument? document;
            try { document = JsonSerializer.Deserialize<CompetitiveAuthorizationDocument>(bytes, Canonical); }
            catch (JsonException) { return new(CompetitiveAuthorizationReadCode.Malformed, null); }
            if (document is null) return new(CompetitiveAuthorizationReadCode.Malformed, null);
            if (document.Schema != CompetitiveAuthorizationDocument.SchemaName || document.Version != CompetitiveAuthorizationDocument.CurrentVersion)
                return new(CompetitiveAuthorizationReadCode.UnsupportedVersion, null);
            // Protocol 2 always seals authorization.json before publishing it, so a missing or blank
            // digest marks an incomplete file.
            if (string.IsNullOrWhiteSpace(document.Digest)) return new(CompetitiveAuthorizationReadCode.Incomplete, null);
            // The byte comparison also rejects a file whose digest is correct but whose JSON
            // differs in spacing, property order or extra fields from the canonical output.
            if (!string.Equals(document.Digest, ComputeDigest(document), StringComparison.Ordinal) || !JsonSerializer.SerializeToUtf8Bytes(document, Canonical).AsSpan().SequenceEqual(bytes.AsSpan()))
                return new(CompetitiveAuthorizationReadCode.DigestMismatch, null);
            // Structural checks come last, so a correctly sealed file with an empty id or an
            // unparsable agent bundle is reported as Incomplete.
            if (Validate(document) is not null) return new(CompetitiveAuthorizationReadCode.Incomplete, null);
            return new(CompetitiveAuthorizationReadCode.Ok, document);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return new(CompetitiveAuthorizationReadCode.Unreadable, null); }
    }

    /// <summary>
    /// Deletion errors are ignored, so a locked file survives and Read will still see it.
    /// </summary>
    public static void Retire(string launchDirectory) {
        if (!Directory.Exists(launchDirectory)) return;
        foreach (var item in Directory.EnumerateFiles(launchDirectory).Where(item => Path.GetFileName(item) == FileName
                                                                                     || Path.GetFileName(item).StartsWith($".{FileName}.", StringComparison.Ordinal))) {
            try { File.Delete(item); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns the name of the first failing field, or null when the document is usable; version is
    /// not checked here.
    /// </summary>
    public static string? Validate(CompetitiveAuthorizationDocument d) {
        if (string.IsNullOrWhiteSpace(d.Schema)) return nameof(d.Schema);
        if (d.LaunchId == Guid.Empty) return nameof(d.LaunchId);
        if (d.OwnerUserId == Guid.Empty) return nameof(d.OwnerUserId);
        if (d.AgentAuthorization.ValueKind != JsonValueKind.Object) return nameof(d.AgentAuthorization);
        return d.Bundle is not null ? null : nameof(d.AgentAuthorization);
    }
}
