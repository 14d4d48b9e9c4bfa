/*
 * Saves a bounded run of telemetry frames as Brotli-compressed JSON, one immutable file per
 * segment id under a per-session folder of the given root. SaveAsync checks the input and takes a
 * producer lease for the session. It then streams the JSON through DigestStream into a uniquely
 * named temporary file and forces it to disk before moving it into place. When the target file
 * already exists, EnsurePublishedAsync decompresses it and compares its length and SHA-256 with
 * the segment's own serialized bytes. A match counts as success and anything else raises
 * IOException. The temporary file is removed in every outcome.
 */
namespace SeldeVel.Shared.Telemetry.Storage;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SeldeVel.Shared.DTOs;

/// <summary>
/// One bounded contiguous accepted-telemetry recording segment. It is
/// deliberately not a lap or a full session.
/// </summary>
public sealed class SessionCaptureSegment
{
    /// <summary>
    /// Length and SHA-256 of the uncompressed JSON, so a segment can be compared with a stored file
    /// without buffering either.
    /// </summary>
    private readonly record struct Digest(long Length, byte[] Sha256);

    /// <summary>
    /// Write-only pass-through that hashes and counts each byte before forwarding it, so the digest
    /// covers exactly what the inner stream received.
    /// </summary>
    private sealed class DigestStream(Stream inner) : Stream
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _length;

        /// <summary>
        /// GetHashAndReset clears the hash but not _length, so call this once, after the last
        /// write.
        /// </summary>
        public Digest Complete() => new(_length, _hash.GetHashAndReset());
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Sends array writes through the span overload so hashing and counting happen in one
        /// place.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _hash.AppendData(buffer);
            _length += buffer.Length;
            inner.Write(buffer);
        }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            _hash.AppendData(buffer.Span);
            _length += buffer.Length;
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Only the hash is released; the inner stream stays open and belongs to the caller.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }
    }

    public string Schema { get; init; } = "local-session-segment-v1";
    /// <summary>Owning session. New segments in one session may coexist.</summary>
    public Guid SessionId { get; init; }
    public SessionIdentity? Identity { get; init; }
    /// <summary>
    /// A segment is never treated as a lap, whatever its frames contain.
    /// </summary>
    public bool IsCompleteLap => false;
    public string SimulatorId { get; init; } = "PISTAMotorsport";
    /// <summary>Capture integrity only. Comparable laps and full-session reads are still withheld.</summary>
    public SessionCaptureDto Capture { get; init; } = new();
    /// <summary>
    /// True only when the mode signal is present and classification is not also listed as missing.
    /// </summary>
    public bool DrivingModeClassified =>
        Capture.PresentSignals.Contains("pista-internal-mode:mono-309cea0f:v1") &&
        !Capture.MissingSignals.Contains("driving-mode-classification");
    public List<TelemetryFrameSlim> Frames { get; init; } = [];

    /// <summary>
    /// A fresh id per call means retries through this overload create new files instead of matching
    /// an earlier save.
    /// </summary>
    public static Task<string> SaveAsync(string root, SessionCaptureSegment segment)
        => SaveAsync(root, segment, Guid.NewGuid());

    /// <summary>Raw contiguous file-only archive. Consumers must not promote it without new bounded validation.</summary>
    public static async Task<string> SaveAsync(string root, SessionCaptureSegment segment, Guid segmentId)
    {
        // Requires an absolute root, non-empty session and segment ids, at least one frame and the
        // controlled-capture signal; anything else throws ArgumentException.
        if (!Path.IsPathFullyQualified(root) || segment.SessionId == Guid.Empty || segmentId == Guid.Empty ||
            segment.Frames.Count == 0 || !segment.Capture.PresentSignals.Contains("pista-controlled-capture:v1"))
            throw new ArgumentException("A controlled capture with actual incomplete samples is required.");
        // A new capture may be recorded while this session remains active. Each
        // segment gets a distinct immutable file, so later saves cannot
        // overwrite already accepted evidence.
        using var producer = await new SessionLifecycleStore(root).AcquireProducerAsync(segment.SessionId).ConfigureAwait(false) ??
            throw new IOException("This session was deleted.");
        var directory = Path.Combine(Path.GetFullPath(root), "capture-segments", segment.SessionId.ToString("N"));
        Directory.CreateDirectory(directory);
        // With the "N" format the name is "incomplete-" plus 32 hex digits plus ".json.br".
        var destination = Path.Combine(directory, "incomplete-" + segmentId.ToString("N") + ".json.br");
        // Saving the same id again is idempotent: identical content returns the existing path,
        // while different content throws.
        if (File.Exists(destination))
        {
            await EnsurePublishedAsync(destination, await DigestAsync(segment).ConfigureAwait(false)).ConfigureAwait(false);
            return destination;
        }
        // A random suffix gives concurrent writers separate temporary files, and CreateNew fails
        // instead of reusing one.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Digest expected;
            // The Brotli stream is closed inside the file scope, with leaveOpen, so its final
            // block reaches the file before the flushes.
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, useAsync: true))
            {
                await using (var compressed = new BrotliStream(file, CompressionLevel.Fastest, leaveOpen: true))
                {
                    await using var digest = new DigestStream(compressed);
                    await JsonSerializer.SerializeAsync(digest, segment).ConfigureAwait(false);
                    // Taken before DigestStream is disposed, since disposing it releases the hash.
                    expected = digest.Complete();
                }
                await file.FlushAsync().ConfigureAwait(false);
                // Forces the bytes to disk before the move makes the file visible under its final
                // name.
                file.Flush(flushToDisk: true);
            }
            // Move does not overwrite, so an existing file for this id is never replaced.
            try { File.Move(temporary, destination); }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && File.Exists(destination))
            {
                // Two callers may race for the same ID. Equal immutable content
                // is first-wins success; a different file is a genuine failure.
                await EnsurePublishedAsync(destination, expected).ConfigureAwait(false);
            }
            return destination;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Serializes into Stream.Null only to compute the digest. A stored file matches only if
    /// serialization yields the same bytes as when it was written.
    /// </summary>
    private static async Task<Digest> DigestAsync(SessionCaptureSegment segment)
    {
        await using var digest = new DigestStream(Stream.Null);
        await JsonSerializer.SerializeAsync(digest, segment).ConfigureAwait(false);
        return digest.Complete();
    }

    private static async Task EnsurePublishedAsync(string destination, Digest expected)
    {
        try
        {
            // FileShare.Delete lets another process delete the file while it is being checked.
            await using var file = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65_536, useAsync: true);
            await using var decompressed = new BrotliStream(file, CompressionMode.Decompress);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65_536];
            long length = 0;
            int read;
            // Each read asks for at most the remaining length plus one byte. With an expected
            // length of 100, a 101st byte ends the loop without decompressing the rest of a longer
            // file.
            while (length <= expected.Length && (read = await decompressed.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, expected.Length - length + 1))).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                length += read;
            }
            // Both the length and the hash must match; a truncated or extended file fails on
            // length alone.
            var same = length == expected.Length && hash.GetHashAndReset().AsSpan().SequenceEqual(expected.Sha256);
            if (!same) throw new IOException("Segment file '" + Path.GetFileName(destination) + "' already exists with different or unreadable content; it was kept unchanged.");
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            // Corrupt or undecodable content produces the same IOException as a mismatch.
            throw new IOException("Segment file '" + Path.GetFileName(destination) + "' already exists with different or unreadable content; it was kept unchanged.");
        }
    }
}
