/*
 * Writes one committed Assetto Corsa lap as a self-describing artifact: a header describing every
 * exported channel, one sample record per row, and a footer with the lap time and sample count.
 * ExportAsync picks the channels in three passes (declared channels, then further catalog
 * channels, then extended channels), and keeps one list of accessors that Samples later turns into
 * per-row values. It writes to a ".partial" file, reads it back and compares digests, and renames
 * it into place only if they match. The export id depends only on the lap id, so exporting the
 * same lap again gives the same id.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Shared.Artifacts;

/// <summary>Deterministically writes one committed lap as an immutable artifact.</summary>
public static class CompetitiveLapExporter
{
    /// <summary>
    /// Derives a stable GUID from the lap id: the same lapId always maps to the same export id.
    /// </summary>
    public static Guid ExportIdFor(Guid lapId)
    {
        // Takes the first 16 bytes of the SHA-256 of a fixed prefix plus the lap id in "D" format.
        var value = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"seldevel/lap-export/{lapId:D}")).AsSpan(0, 16).ToArray();
        // Sets the version nibble of byte 6 to 5, giving the GUID the layout of a name-based UUID.
        value[6] = (byte)((value[6] & 0x0F) | 0x50);
        // Sets the top two bits of byte 8 to binary 10, the RFC 4122 variant.
        value[8] = (byte)((value[8] & 0x3F) | 0x80);
        // bigEndian reads the bytes in RFC order, so the bits set above land in the version and
        // variant fields.
        return new Guid(value, bigEndian: true);
    }

    public static async Task<ExportedLapArtifact> ExportAsync(
        IReadOnlyList<LapParquetRow> rows, CompetitiveExportContext context, Guid lapId,
        int lapTimeMs, string destinationPath, CancellationToken cancellationToken = default,
        long? channelMask = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(context);
        // All validation happens before any file is touched, so a rejected call leaves the disk
        // unchanged.
        if (rows.Count == 0 || lapTimeMs <= 0 || lapId == Guid.Empty ||
            !Path.IsPathFullyQualified(destinationPath))
        {
            throw new ArgumentException(
                "A committed lap with frames and an absolute destination is required.");
        }
        // An ordinal match, so any other casing or spelling is rejected.
        if (context.SourceSimulator != "assetto_corsa")
            throw new InvalidOperationException("Only Assetto Corsa laps are exportable.");

        // Declared order is the order of body records. lapTimeMs is always a body
        // channel; the remaining channels are those the context declares.
        var ids = new List<string> { "lapTimeMs" };
        // Example: ChannelIds ["speed","lapTimeMs","speed"] gives ids ["lapTimeMs","speed"], with
        // no second lapTimeMs and no duplicate speed.
        ids.AddRange(context.ChannelIds.Where(id => id != "lapTimeMs").Distinct(StringComparer.Ordinal));
        var accessors = new List<(string Id, Func<LapParquetRow, double> Read)>();
        var channels = new List<LapArtifactChannelDto>();
        foreach (var id in ids)
        {
            // One unknown declared id fails the whole export.
            if (!LapExportChannelCatalog.TryGet(id, out var meta, out var read))
                throw new InvalidOperationException($"Channel '{id}' cannot be exported.");
            accessors.Add((id, read));
            channels.Add(new LapArtifactChannelDto { Id = meta.ChannelId,
                PrimitiveType = meta.PrimitiveType, Unit = meta.Unit, Source = meta.Source,
                Schema = meta.Schema, Semantics = meta.Semantics, AbsenceMeaning = meta.AbsenceMeaning });
        }
        // A declared channel whose samples are all non-finite is still described in the header but
        // left out of the present list.
        var present = accessors.Where(item => rows.Any(row => double.IsFinite(item.Read(row))))
            .Select(item => item.Id).ToList();

        // Further catalog channels are added only when some sample is finite and non-zero.
        foreach (var id in LapExportChannelCatalog.Ids)
        {
            if (ids.Contains(id, StringComparer.Ordinal)) continue;
            if (!LapExportChannelCatalog.TryGet(id, out var meta, out var read)) continue;
            // Unlike declared channels, an all-zero catalog channel is treated as absent and
            // skipped.
            if (!rows.Any(row =>
                    double.IsFinite(read(row)) && read(row) != 0.0)) continue;
            ids.Add(id);
            accessors.Add((id, read));
            channels.Add(new LapArtifactChannelDto { Id = meta.ChannelId,
                PrimitiveType = meta.PrimitiveType, Unit = meta.Unit, Source = meta.Source,
                Schema = meta.Schema, Semantics = meta.Semantics, AbsenceMeaning = meta.AbsenceMeaning });
            present.Add(id);
        }

        // Extended channels: with a channel mask, those whose bit is set and that have a
        // finite sample; without one, those that have a finite non-zero sample.
        foreach (var extended in LapExportExtendedChannelCatalog.All)
        {
            if (ids.Contains(extended.Meta.ChannelId, StringComparer.Ordinal)) continue;
            // Example: with a mask whose bit for a channel is set, an all-zero channel is added.
            // Without a mask, the same channel is skipped because it has no non-zero sample.
            var add = channelMask is { } mask
                ? (mask & (long)extended.Bit) != 0 && rows.Any(row => double.IsFinite(extended.Get(row)))
                : rows.Any(row => double.IsFinite(extended.Get(row)) && extended.Get(row) != 0.0);
            if (!add) continue;
            accessors.Add((extended.Meta.ChannelId, extended.Get));
            channels.Add(new LapArtifactChannelDto
            {
                Id = extended.Meta.ChannelId,
                PrimitiveType = extended.Meta.PrimitiveType,
                Unit = extended.Meta.Unit,
                Source = extended.Meta.Source,
                Schema = extended.Meta.Schema,
                Semantics = extended.Meta.Semantics,
                AbsenceMeaning = extended.Meta.AbsenceMeaning,
            });
            present.Add(extended.Meta.ChannelId);
        }
        var header = new LapArtifactHeaderDto
        {
            Type = "header", Format = "mpw-lap-v1", SchemaVersion = LapArtifactCodec.SchemaVersion, ExportId = ExportIdFor(lapId),
            Purpose = "challenge-entry", SourceSimulator = context.SourceSimulator, CarId = context.CarId,
            TrackId = context.TrackId, LayoutId = string.IsNullOrWhiteSpace(context.LayoutId) ? null : context.LayoutId,
            ContentRevisions = context.ContentRevisions, ContentFingerprints = context.ContentFingerprints,
            LapSummary = JsonSerializer.SerializeToElement(new { lapTimeMs }),
            CaptureProfile = context.CaptureProfile,
            SoftwareVersions = context.SoftwareVersions, Channels = channels, Coverage = new()
            {
                CaptureProfile = context.CaptureProfile,
                PresentChannelIds = present, SourceEpochIds = context.SourceEpochIds,
                Gaps = context.CoverageGaps.Select(code => JsonSerializer.SerializeToElement(new { code })).ToList(),
            Provenance = [JsonSerializer.SerializeToElement(
                new { producer = "seldevel-transfer-helper", @object = "competitive-lap" })],
            TimeBase = "lap_time_ms" } };
        if (File.Exists(destinationPath))
            throw new IOException("The export destination already exists and is never overwritten.");

        // Creates the parent directory if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var partial = destinationPath + ".partial";
        // Removes a leftover partial file so that the CreateNew below can succeed.
        if (File.Exists(partial)) File.Delete(partial);
        try
        {
            LapArtifactReadResult written;
            // CreateNew fails if the file appears between the delete and this call. WriteThrough
            // keeps writes from lingering in the cache.
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.None, 65_536, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                written = await LapArtifactCodec.WriteAsync(output, header,
                    Samples(rows, accessors),
                    JsonSerializer.SerializeToElement(new { lapTimeMs, sampleCount = rows.Count }),
                    cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Forces the OS buffers to disk before the read-back and rename.
                output.Flush(flushToDisk: true);
            }
            await using (var input = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read,
                65_536, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // Parses the partial file back. CanInterpret requires a header, a footer and the
                // current schema version, and the digest must match the one reported while
                // writing.
                var read = await LapArtifactCodec.ReadAsync(input,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                if (!read.CanInterpret || read.DigestSha256 != written.DigestSha256)
                    throw new InvalidDataException("The exported artifact failed its read-back verification.");
            }
            // The destination path only ever appears holding an artifact that passed verification,
            // and File.Move throws if the destination was created meanwhile.
            File.Move(partial, destinationPath);
            return new ExportedLapArtifact(destinationPath, written.CompressedBytes, written.DigestSha256,
                header.ExportId, written.DecodedBytes);
        }
        catch
        {
            // On any failure, including cancellation, the partial file is removed and the original
            // exception is rethrown.
            if (File.Exists(partial)) File.Delete(partial);
            throw;
        }
    }

    /// <summary>
    /// Produces one sample element per row in row order, with index counting from 0.
    /// </summary>
    internal static async IAsyncEnumerable<JsonElement> Samples(IReadOnlyList<LapParquetRow> rows,
        List<(string Id, Func<LapParquetRow, double> Read)> accessors)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            var values = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var item in accessors)
            {
                var value = item.Read(rows[index]);
                // Non-finite readings are omitted, so a sample lists only channels with a finite
                // value for that row.
                if (double.IsFinite(value)) values[item.Id] = value;
            }
            yield return JsonSerializer.SerializeToElement(new
            {
                type = "sample", index, timeBase = "lap_time_ms", values,
            });
            // Yields after rows 1023, 2047 and so on, since nothing else in the loop awaits.
            if (index % 1024 == 1023) await Task.Yield();
        }
    }
}
