/*
 * Reads and writes setup artifacts as size-capped UTF-8 JSON and keeps the exact bytes and their
 * lower-case SHA-256 digest next to the parsed artifact. The stream reader and both writers send
 * their final bytes through Decode, so a freshly written artifact passes the same checks a read
 * one would. Decode checks the encoding, duplicate keys, finite numbers, format and schema
 * version. Only schema version 1 is deserialized and given to ValidateSupported; higher versions
 * come back with bytes, digest and version but no artifact. FromLibraryVersion builds a version-1
 * artifact from library DTOs and runs the same validation before returning it.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.Setups;
namespace SeldeVel.Shared.Artifacts;
/// <summary>Round-trip projection of one bounded compatible setup artifact read.</summary>
/// <param name="OriginalBytes">Complete original internal bytes. They are colocated with full-read and digest invariants; no second codec API owns source identity.</param>
/// <param name="DigestSha256">Lower-case SHA-256 of <paramref name="OriginalBytes" />.</param>
/// <param name="SchemaVersion">Validated root schema version.</param>
/// <param name="Artifact">Populated only for the supported schema.</param>
public sealed record SetupArtifactReadResult(ReadOnlyMemory<byte> OriginalBytes, string DigestSha256, int SchemaVersion, SetupArtifactDto? Artifact) {
    /// <summary>True when the supported writer can reconstruct an artifact for this result.</summary>
    public bool CanInterpret => Artifact is not null;
}
/// <summary>MPW-SETUP-V1 bounded stream codec and portable payload conversions.</summary>
public static class SetupArtifactCodec {
    /// <summary>Stable artifact format.</summary>
    public const string Format = "mpw-setup-v1";
    /// <summary>Internal setup artifacts must never exceed this many raw bytes.</summary>
    public const int MaxFileBytes = 1 << 20;
    /// <summary>
    /// Shared by serialization and parsing. CamelCase naming makes the serialized names match the
    /// literal "format", "schemaVersion" and "payload" lookups in Decode, and Decode reuses
    /// MaxDepth for JsonDocument.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 32
    };

    /// <summary>Reads one bounded stream retaining complete original bytes.</summary>
    /// <remarks>Unknown roots are retained with their bytes/digest and schema version without invoking compatible-artifact semantic validation.</remarks>
    public static async Task<SetupArtifactReadResult> ReadAsync(Stream source, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead) throw new ArgumentException("A readable setup artifact stream is required.", nameof(source));
        using var bytes = new MemoryStream();
        var buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        try {
            while (true) {
                // Each read asks for at most one byte past the remaining room, so a source one
                // byte over the cap is caught without buffering more. With 1,048,570 bytes held,
                // the request is min(16384, 7) = 7, and reading all 7 gives 1,048,577, which
                // throws.
                int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, MaxFileBytes - bytes.Length + 1)), cancellationToken).ConfigureAwait(false);
                // A zero-byte read ends the loop, and an empty source then fails the size check in
                // Decode.
                if (read == 0) break;
                if (bytes.Length + read > MaxFileBytes) throw new InvalidDataException("ARTIFACT_TOO_LARGE");
                bytes.Write(buffer, 0, read);
            }
            // Decode runs inside the try, so the rented buffer goes back to the pool even when
            // decoding throws.
            return Decode(bytes.ToArray());
        } finally { ArrayPool<byte>.Shared.Return(buffer); }
    }
    /// <summary>Validates, serializes and returns the exact bytes for one compatible artifact.</summary>
    public static async Task<SetupArtifactReadResult> WriteAsync(Stream destination, SetupArtifactDto artifact, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(artifact);
        if (!destination.CanWrite) throw new ArgumentException("A writable destination is required.", nameof(destination));
        // Validation comes before serialization, so an invalid DTO produces no bytes at all.
        ValidateSupported(artifact);
        // The bounded stream throws ARTIFACT_TOO_LARGE partway through serialization once output
        // would pass MaxFileBytes.
        using var output = new BoundedSetupOutput();
        await JsonSerializer.SerializeAsync(output, artifact, Options, cancellationToken).ConfigureAwait(false);
        var payload = output.ToArray();
        // The payload is decoded before anything is written, so the destination receives nothing
        // unless the bytes pass the reader's checks. The returned digest is for exactly the bytes
        // written.
        var result = Decode(payload);
        await destination.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        return result;
    }
    /// <summary>Serializes an artifact without I/O, applying the same checks as the stream writer.</summary>
    public static SetupArtifactReadResult Serialize(SetupArtifactDto artifact) {
        ArgumentNullException.ThrowIfNull(artifact);
        ValidateSupported(artifact);
        using var output = new BoundedSetupOutput();
        // The synchronous counterpart of WriteAsync: same validation and bound, result built from
        // the serialized bytes.
        JsonSerializer.Serialize(output, artifact, Options);
        return Decode(output.ToArray());
    }

    /// <summary>Stable payload-representation wire identity used by portable/internal setup artifacts.</summary>
    public static string DescribeNativeRepresentation(SetupPortablePayload payload) {
        ArgumentNullException.ThrowIfNull(payload);
        // Text counts from either the top-level or the summary field. For example, RawText "" with
        // Summary.RawText "x" still counts as text.
        bool hasText = !string.IsNullOrEmpty(payload.RawText) || !string.IsNullOrEmpty(payload.Summary?.RawText);
        // A non-empty top-level byte array wins; otherwise the summary's bytes are used, and an
        // empty array counts as no bytes.
        byte[]? bytes = payload.RawBytes is { Length: > 0 } ? payload.RawBytes : payload.Summary?.RawBytes;
        bool hasBytes = bytes is { Length: > 0 };
        return hasText && hasBytes ? "text-and-bytes" : hasText ? "text" : hasBytes ? "bytes" : "unavailable";
    }
    /// <summary>Returns whether <paramref name="value"/> is a bounded native relative component.</summary>
    public static bool IsSafeLibraryComponent(string? value) => value is not null && !value.Contains('/') && ContentManifestPathPolicy.IsValid(value);
    /// <summary>Converts a selected library version into a typed unauthored portable source artifact.</summary>
    public static SetupArtifactDto FromLibraryVersion(SetupSummaryDto setup, SetupVersionDto version, Guid exportId) {
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(version);
        // Every identity must be non-empty, and the version must belong to the given setup.
        if (setup.Id == Guid.Empty || version.Id == Guid.Empty || version.SetupId != setup.Id || exportId == Guid.Empty) throw new ArgumentException("A matching library version and stable export identity are required.");
        // The JSON round trip with the shared options builds a separate SetupSnapshot instance. A
        // null Snapshot serializes to null, deserializes to null and throws here.
        var summary = JsonSerializer.Deserialize<SetupSnapshot>(JsonSerializer.SerializeToUtf8Bytes(version.Snapshot, Options), Options) ?? throw new InvalidDataException("Missing library setup payload.");
        // The version's raw bytes replace any bytes carried in the snapshot, spread into a new
        // array.
        if (version.RawBytes is not null) summary.RawBytes = [.. version.RawBytes];
        var payload = new SetupPortablePayload {
            SimulatorId = SimulatorIdMap.ToCatalogId(setup.SimulatorId), CarId = setup.CarId, TrackId = setup.TrackId,
            Name = string.IsNullOrWhiteSpace(version.Name) ? setup.Name : version.Name,
            OwnerId = setup.OwnerId, OwnerDisplay = setup.OwnerDisplay,
            AuthorId = version.AuthorId, AuthorDisplay = version.AuthorDisplay, Note = version.Note, Tags = [.. version.Tags],
            CreatedAt = version.CreatedAt, ContentHash = version.ContentHash, Sections = summary.Sections, Summary = summary,
            RawBytes = summary.RawBytes, RawText = version.RawText ?? summary.RawText
        };
        // NativeRepresentation is derived from the finished payload, which is the value
        // ValidateSupported compares against.
        var artifact = new SetupArtifactDto {
            Format = Format, SchemaVersion = 1, ExportId = exportId, SourceVersionId = version.Id,
            NativeRepresentation = DescribeNativeRepresentation(payload), Payload = payload
        };
        // This throws InvalidDataException if the library data does not meet the artifact rules,
        // for example when the hash does not match the sections.
        ValidateSupported(artifact);
        return artifact;
    }

    static SetupArtifactReadResult Decode(byte[] bytes) {
        // The reader cannot exceed the cap, but Decode also guards against zero-length input and
        // against direct callers.
        if (bytes.Length == 0 || bytes.Length > MaxFileBytes) throw new InvalidDataException("Invalid setup artifact size.");
        // JSON, UTF-8 and value-type failures are rethrown as InvalidDataException with the
        // original exception as the inner exception.
        try {
            // Strict UTF-8 belongs to the raw artifact, independent of embedded native raw bytes/text fields.
            _ = new UTF8Encoding(false, true).GetCharCount(bytes);
            // The depth limit matches the serializer's, so the document parse and the later
            // Deserialize accept the same nesting.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = Options.MaxDepth });
            // Rejects duplicate property names (ordinal) and non-finite numbers anywhere in the
            // tree before any field is read.
            ValidateUniqueProperties(document.RootElement);
            var root = document.RootElement;
            // The root must be an object whose "format" string equals mpw-setup-v1 and whose
            // "schemaVersion" is an Int32 of at least 1. A value such as 1.5 fails TryGetInt32.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.String || format.GetString() != Format || !root.TryGetProperty("schemaVersion", out var schema) || !schema.TryGetInt32(out var version) || version < 1) throw new InvalidDataException("Unknown setup format or invalid schema version.");
            // The digest covers the whole raw input and is computed only once the root identity is
            // known to be valid.
            string digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // Newer schema versions are kept uninterpreted, so CanInterpret is false and no
            // semantic validation runs.
            if (version != 1) return new(bytes, digest, version, null);
            // Presence checks only; the values of these five payload fields are checked later by
            // ValidateSupported.
            if (!root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object || !new[] { "format", "simulatorId", "carId", "name", "contentHash" }.All(name => payload.TryGetProperty(name, out _))) throw new InvalidDataException("Missing required setup payload fields.");
            // Deserializes from the same raw bytes rather than from the parsed document.
            var artifact = JsonSerializer.Deserialize<SetupArtifactDto>(bytes, Options) ?? throw new InvalidDataException("Missing setup artifact.");
            ValidateSupported(artifact);
            return new(bytes, digest, version, artifact);
        } catch (JsonException ex) { throw new InvalidDataException("Invalid setup JSON.", ex); } catch (DecoderFallbackException ex) { throw new InvalidDataException("Invalid setup UTF-8.", ex); } catch (InvalidOperationException ex) { throw new InvalidDataException("Invalid setup JSON value type.", ex); }
    }
    /// <summary>
    /// Shared by all writers, FromLibraryVersion and Decode, so every path applies identical rules.
    /// Every failure is an InvalidDataException.
    /// </summary>
    static void ValidateSupported(SetupArtifactDto artifact) {
        if (artifact.Format != Format || artifact.SchemaVersion != 1 || artifact.ExportId == Guid.Empty || artifact.SourceVersionId == Guid.Empty || artifact.Payload is null) throw new InvalidDataException("Unsupported setup schema or missing version identity.");
        var payload = artifact.Payload;
        // ContentHash must be exactly 64 hex characters in either case. The track name is checked
        // only when present, and the declared representation must match the one recomputed from
        // the payload.
        if (payload.Format != "seldevel.setup.v1" || !SimulatorCatalog.All.Any(s => s.Id == payload.SimulatorId) || !IsSafeLibraryComponent(payload.CarId) || !IsSafeLibraryComponent(payload.Name) || (!string.IsNullOrEmpty(payload.TrackId) && !IsSafeLibraryComponent(payload.TrackId)) || !ValidSections(payload.Sections) || payload.ContentHash?.Length != 64 || payload.ContentHash.Any(c => !Uri.IsHexDigit(c)) || artifact.NativeRepresentation != DescribeNativeRepresentation(payload)) throw new InvalidDataException("Invalid setup content identity, checksum or native representation.");
        // One logical native source is read from either top-level or embedded bytes/text.
        if (payload.RawBytes is not null && payload.Summary?.RawBytes is not null && !payload.RawBytes.SequenceEqual(payload.Summary.RawBytes)) throw new InvalidDataException("Conflicting native setup bytes.");
        // If both levels carry text or both carry bytes, they must agree, so later code can take
        // whichever level is non-null.
        if (payload.RawText is not null && payload.Summary?.RawText is not null && payload.RawText != payload.Summary.RawText) throw new InvalidDataException("Conflicting native setup text.");
        // When Summary is null, a new snapshot carrying only payload.Sections is checked in its
        // place.
        var snapshot = payload.Summary ?? new() { RecordedAt = DateTime.MinValue, Sections = payload.Sections };
        if ((!string.IsNullOrEmpty(snapshot.SetupName) && !IsSafeLibraryComponent(snapshot.SetupName)) || !ValidWheelValues(snapshot.TyrePressuresCold) || !ValidWheelValues(snapshot.CamberAngles) || !ValidWheelValues(snapshot.ToeAngles)) throw new InvalidDataException("Invalid setup summary or native name.");
        // The hash input holds the sections and the top-level bytes, falling back to the summary
        // bytes; the text is passed separately on the next line.
        var canonical = new SetupSnapshot { Sections = snapshot.Sections, RawBytes = payload.RawBytes ?? snapshot.RawBytes };
        // Compared ignoring case, so upper- and lower-case hex hashes both match.
        if (!ValidSections(canonical.Sections) || !string.Equals(SetupContentHasher.Compute(canonical, payload.RawText ?? snapshot.RawText), payload.ContentHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Setup content checksum mismatch.");
        if (payload.SimulatorId == "pista_motorsport") {
            if (artifact.CompetitiveSetup is not null) throw new InvalidDataException("PISTA setups are not competitive artifacts.");
            // Called for its checks on the payload; its return value is discarded.
            PistaSetupArtifact.ReadSnapshot(payload);
        }
    }
    /// <summary>
    /// Exactly four finite values are required; null, three values or a NaN all fail.
    /// </summary>
    static bool ValidWheelValues(float[]? values) => values is { Length: 4 } && values.All(float.IsFinite);
    /// <summary>
    /// Keys that differ only by case collide, so sections "Front" and "front" fail. A null inner
    /// dictionary or a null value fails too.
    /// </summary>
    static bool ValidSections(Dictionary<string, Dictionary<string, string>>? sections) => sections is not null && sections.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == sections.Count && sections.Values.All(values => values is not null && values.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == values.Count && values.Values.All(value => value is not null));
    /// <summary>
    /// Recursive walk over objects and arrays. A number that cannot be read as a finite double
    /// fails.
    /// </summary>
    static void ValidateUniqueProperties(JsonElement value) {
        if (value.ValueKind == JsonValueKind.Object) {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject()) {
                if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate setup JSON property.");
                ValidateUniqueProperties(property.Value);
            }
        } else if (value.ValueKind == JsonValueKind.Array) { foreach (var item in value.EnumerateArray()) ValidateUniqueProperties(item); }
        else if (value.ValueKind == JsonValueKind.Number && (!value.TryGetDouble(out var number) || !double.IsFinite(number))) throw new InvalidDataException("Setup JSON numbers must be finite.");
    }
    /// <summary>
    /// A write-only sink for the serializer that enforces MaxFileBytes on every write. The caller
    /// reads the result through ToArray.
    /// </summary>
    sealed class BoundedSetupOutput : Stream {
        readonly MemoryStream _bytes = new();
        public byte[] ToArray() => _bytes.ToArray();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _bytes.Length;
        public override long Position { get => _bytes.Position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// The array overload goes through the span overload, so the size check covers both.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) {
            // Reject before mutating the in-memory buffer.
            if (buffer.Length > MaxFileBytes - _bytes.Length) throw new InvalidDataException("ARTIFACT_TOO_LARGE");
            _bytes.Write(buffer);
        }
        /// <summary>
        /// Checks cancellation, then writes synchronously to memory and returns a completed task.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) {
            cancellationToken.ThrowIfCancellationRequested();
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Disposes the inner MemoryStream only when called from Dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _bytes.Dispose(); base.Dispose(disposing); }
    }
}
