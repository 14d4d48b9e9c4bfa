/*
 * Exports one finished lap as a social-lap artifact file. It checks the rows and capture context,
 * keeps only channels that have at least one finite sample, builds the coverage gaps and any setup
 * records, and assembles a header. It then streams everything through LapArtifactCodec into a
 * ".partial" file, reads that file back to confirm its digest, and only then moves it to the
 * destination. PISTA and Assetto Corsa captures use different validation, channel catalogs, setup
 * handling and provenance. Export ids are derived deterministically, so the same session, sequence
 * index and lap number always map to the same ids.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.ExceptionServices;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Shared.Artifacts;

public static class SocialLapExporter
{
    /// <summary>
    /// Coverage gap codes. Callers may already supply some of them in context.CoverageGaps; the
    /// export adds others as it goes.
    /// </summary>
    public const string SetupUnavailableGap = "setup_unavailable";
    public const string SetupAmbiguousGap = "setup_ambiguous";
    public const string SetupTooLargeGap = "setup_too_large";
    public const string ExtendedChannelsNotExportedGap = "extended_channels_not_exported";

    /// <summary>
    /// Deterministic id. The same session, sequence index and lap number always produce the same
    /// GUID, stamped with version nibble 5.
    /// </summary>
    public static Guid LapSourceId(Guid sessionId, int sequenceIndex, int lapNumber)
        => Derive($"seldevel/social-lap/{sessionId:D}/{sequenceIndex}/{lapNumber}", 5);

    public static Guid ExportIdFor(Guid lapSourceId)
        => Derive($"seldevel/social-lap-export/{lapSourceId:D}", 5);

    private static Guid Derive(string name, byte version)
    {
        // The GUID bytes are the first 16 bytes of the SHA-256 hash of the UTF-8 name.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(name))[..16];
        // Replaces the high nibble of byte 6 with the version, so version 5 turns a byte such as
        // 0xA3 into 0x53.
        bytes[6] = (byte)((bytes[6] & 0x0F) | (version << 4));
        // Forces the two top bits of byte 8 to binary 10, the variant bits, while keeping its low
        // six bits.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // Reading the bytes big-endian keeps them in hash order, so the version nibble appears as
        // the first hex digit of the third group of the "D" string.
        return new Guid(bytes, bigEndian: true);
    }

    public static async Task<ExportedSocialLap> ExportAsync(
        IReadOnlyList<LapParquetRow> rows,
        SocialLapContext context,
        SocialLapSetup? setup,
        Guid lapSourceId,
        int lapTimeMs,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(context);
        // Rejects empty laps, non-positive lap times and an empty source id. Requires a fully
        // qualified destination so the sibling ".partial" path and the directory creation below
        // never depend on the working directory.
        if (rows.Count == 0 || lapTimeMs <= 0 || lapSourceId == Guid.Empty
            || !Path.IsPathFullyQualified(destinationPath))
            throw new ArgumentException("A finished lap with frames and an absolute destination is required.");

        // Simulator names are compared exactly, so any other spelling or casing is rejected.
        var pista = context.SourceSimulator == "pista_motorsport";
        if (!pista && context.SourceSimulator != "assetto_corsa")
            throw new InvalidOperationException("Unsupported social lap simulator.");
        if (!SessionIdentity.IsExactLayout(context.LayoutKind, context.LayoutId))
            throw new InvalidOperationException(
                "The layout must be named with an id or confirmed default without one.");
        if (pista)
        {
            // The spline length is optional and is validated only when present. A present value
            // ends up in the header further down.
            if (context.LapSplineLengthMeters is { } observedLength
                && (!double.IsFinite(observedLength) || observedLength <= 0))
                throw new InvalidOperationException(
                    "An observed spline scale must be finite and positive.");
            // MissingSignals must be non-null here because the PISTA provenance record calls
            // ToArray on it.
            if (!PistaSocialLapContract.IsSupportedCapture(
                    context.CaptureProfile, context.CaptureSchema,
                    context.ContentFingerprints, context.SoftwareVersions)
                || context.SourceEpochIds.Count == 0
                || context.SourceEpochIds.Any(id => id == Guid.Empty)
                || context.MissingSignals is null)
                throw new InvalidOperationException(
                    "An explicit supported PISTA capture and its stored provenance are required.");
            PistaSocialLapContract.ValidateSamples(rows, lapTimeMs);
        }
        else if (context.CaptureProfile is not ("reduced" or "extended"))
            throw new InvalidOperationException("The capture profile must be reduced or extended.");

        // Accessors and channel metadata are appended together, so the value at each index in a
        // sample lines up with the channel at the same index in the header.
        var accessors = new List<(string Id, Func<LapParquetRow, double> Value)>();
        var channels = new List<LapArtifactChannelDto>();
        if (pista)
            foreach (var channel in PistaSocialLapContract.Channels)
            {
                // A channel whose value is non-finite in every row is dropped, and so is missing
                // from PresentChannelIds.
                if (rows.Any(row => double.IsFinite(channel.ObservedValue(row))))
                {
                    accessors.Add((channel.Metadata.Id, channel.ObservedValue));
                    channels.Add(channel.Metadata);
                }
            }
        else
            foreach (var id in LapExportChannelCatalog.Ids)
            {
                LapExportChannelCatalog.TryGet(id, out var meta, out var value);
                // lapTimeMs is always kept. Every other catalog channel needs at least one finite
                // value to be exported.
                if (id == "lapTimeMs" || rows.Any(row => double.IsFinite(value(row))))
                {
                    accessors.Add((id, value));
                    channels.Add(new LapArtifactChannelDto
                    {
                        Id = meta.ChannelId,
                        PrimitiveType = meta.PrimitiveType,
                        Unit = meta.Unit,
                        Source = meta.Source,
                        Schema = meta.Schema,
                        Semantics = meta.Semantics,
                        AbsenceMeaning = meta.AbsenceMeaning,
                    });
                }
            }

        // Duplicate caller gap codes are removed, and the first occurrence of each keeps its
        // order.
        var gaps = context.CoverageGaps.Distinct(StringComparer.Ordinal).ToList();
        if (context.CaptureProfile == "extended" && !gaps.Contains(ExtendedChannelsNotExportedGap))
            gaps.Add(ExtendedChannelsNotExportedGap);
        var setupRecords = new List<JsonElement>();
        if (pista)
        {
            // PISTA has no stable lap-to-setup association; keep whole-session
            // setup unselected.
            if (!gaps.Contains("setup_not_associated_to_lap"))
                gaps.Add("setup_not_associated_to_lap");
        }
        else if (setup is null)
        {
            // Adds setup_unavailable only when neither setup_unavailable nor setup_ambiguous was
            // already reported by the caller.
            if (!gaps.Any(code => code is SetupUnavailableGap or SetupAmbiguousGap))
                gaps.Add(SetupUnavailableGap);
        }
        else if (!TrySetupRecords(setup, setupRecords))
        {
            // When the setup is too large, no setup record is written, and the returned setup flag
            // reads false because the list is empty.
            setupRecords.Clear();
            gaps.Add(SetupTooLargeGap);
        }

        var header = new LapArtifactHeaderDto
        {
            Type = "header",
            Format = "mpw-lap-v1",
            SchemaVersion = LapArtifactCodec.SchemaVersion,
            ExportId = ExportIdFor(lapSourceId),
            Purpose = "social-lap",
            SourceSimulator = context.SourceSimulator,
            CarId = context.CarId,
            TrackId = context.TrackId,
            LayoutKind = context.LayoutKind,
            LayoutId = context.LayoutId,
            ContentRevisions = pista ? Ordered(context.ContentRevisions) : context.ContentRevisions,
            ContentFingerprints = pista ? Ordered(context.ContentFingerprints) : context.ContentFingerprints,
            LapSummary = JsonSerializer.SerializeToElement(new
            {
                lapTimeMs,
            }),
            CaptureProfile = context.CaptureProfile,
            AdditionalFields = pista
                ? new Dictionary<string, JsonElement>
                {
                    ["pistaCaptureSchema"] = JsonSerializer.SerializeToElement(context.CaptureSchema),
                }
                : null,
            SoftwareVersions = pista
                ? Ordered(context.SoftwareVersions)
                : context.SoftwareVersions,
            Channels = channels,
            Coverage = new LapArtifactCoverageDto
            {
                CaptureProfile = context.CaptureProfile,
                PresentChannelIds = channels.Select(channel => channel.Id).ToList(),
                SourceEpochIds = context.SourceEpochIds,
                Gaps = gaps.Select(code => JsonSerializer.SerializeToElement(new { code })).ToList(),
                Provenance = pista ? (IReadOnlyList<JsonElement>)
                [
                    JsonSerializer.SerializeToElement(new { source = "seldevel-client", action = "social-lap" }),
                    JsonSerializer.SerializeToElement(new
                    {
                        source = "pista.shm.v2",
                        event_schema = context.CaptureSchema,
                        channels = "published-channels-v1",
                        consumed_channels_reproducible = false,
                        missing_signals = context.MissingSignals.ToArray(),
                    })
                ] : [JsonSerializer.SerializeToElement(new { source = "seldevel-client", action = "social-lap" })],
                TimeBase = "lap_time_ms",
            },
        };
        // AdditionalFields is always created on the PISTA path, so adding the observed spline
        // length there cannot hit a null dictionary.
        if (pista && context.LapSplineLengthMeters is { } observedLapLength)
            header.AdditionalFields!["pistaLapSplineLengthMeters"] =
                JsonSerializer.SerializeToElement(observedLapLength);

        // An existing destination is refused. A stale ".partial" file left by an earlier run is
        // deleted so that FileMode.CreateNew below can succeed.
        if (File.Exists(destinationPath)) throw new IOException(
            "The export destination already exists and is never overwritten.");
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var temp = destinationPath + ".partial";
        if (File.Exists(temp)) File.Delete(temp);
        try
        {
            LapArtifactReadResult written;
            // WriteThrough, together with the flushes below, pushes the bytes to disk before the
            // file is read back for verification.
            await using (var stream = new FileStream(
                temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 65536, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                written = await LapArtifactCodec.WriteAsync(
                        stream, header, Records(setupRecords, rows, accessors),
                        JsonSerializer.SerializeToElement(new { lapTimeMs, sampleCount = rows.Count }),
                        cancellationToken)
                    .ConfigureAwait(false);
                // The asynchronous flush drains the stream buffer. Flush(true) then asks the OS to
                // persist the data to the device.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            await using (var read = new FileStream(
                temp, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 65536, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // The file is decoded from disk and its digest compared with the one reported by
                // the writer, so a truncated or corrupt write never reaches the destination.
                var verified = await LapArtifactCodec.ReadAsync(read, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                if (!verified.CanInterpret || verified.DigestSha256 != written.DigestSha256)
                    throw new InvalidDataException("The exported artifact failed its read-back verification.");
            }
            // File.Move without overwrite throws if the destination appeared after the earlier
            // check. In that case the catch removes the temp file.
            File.Move(temp, destinationPath);
            // The flag reports whether setup records were embedded. The returned gaps are exactly
            // the list written into the header coverage.
            return new ExportedSocialLap(
                destinationPath, written.CompressedBytes, written.DigestSha256, header.ExportId,
                written.DecodedBytes, written.Footer.ContentSha256, setupRecords.Count > 0, gaps);
        }
        catch
        {
            // On any failure, including cancellation, the partial file is removed and the original
            // exception is rethrown.
            if (File.Exists(temp)) File.Delete(temp);
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the dictionary by inserting pairs in ordinal key order with an ordinal comparer.
    /// PISTA headers use it for revisions, fingerprints and software versions.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Ordered(IReadOnlyDictionary<string, string> values)
        => values.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>
    /// Builds one setupSnapshot metadata record followed by one setupValue record per section, with
    /// sections and their values sorted ordinally. The recorded time is marked UTC. The destination
    /// is filled only if every record passes the size limits, so it is all or nothing.
    /// </summary>
    private static bool TrySetupRecords(SocialLapSetup setup, List<JsonElement> destination)
    {
        var sections = setup.Sections.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToList();
        var metadata = JsonSerializer.SerializeToElement(new
        {
            type = "setupSnapshot",
            status = "available",
            scope = "session-setup",
            selectionLabel = setup.Label,
            setupName = setup.SetupName,
            recordedAtUtc = DateTime.SpecifyKind(setup.RecordedAtUtc, DateTimeKind.Utc),
            sections = sections.Select(pair => pair.Key).ToArray(),
        });
        var records = new List<JsonElement> { metadata };
        records.AddRange(sections.Select(pair => JsonSerializer.SerializeToElement(new
        {
            type = "setupValue",
            section = pair.Key,
            values = pair.Value.OrderBy(value => value.Key, StringComparer.Ordinal)
                .ToDictionary(value => value.Key, value => value.Value, StringComparer.Ordinal),
        })));
        long total = 0;
        foreach (var record in records)
        {
            // Each record's UTF-8 size must stay within 61440 bytes, and the running total within
            // 1048576 bytes. For example, with records of 40000 bytes each, the 27th record pushes
            // the total to 1080000 and the method returns false.
            var length = Encoding.UTF8.GetByteCount(record.GetRawText());
            total += length;
            if (length > 61440
                || total > 1048576)
                return false;
        }
        destination.AddRange(records);
        return true;
    }

    /// <summary>
    /// Lazily yields setup records first and then the lap samples produced by
    /// CompetitiveLapExporter.Samples from the chosen accessors. LapArtifactCodec.WriteAsync
    /// consumes this sequence while writing.
    /// </summary>
    private static async IAsyncEnumerable<JsonElement> Records(
        IReadOnlyList<JsonElement> setupRecords,
        IReadOnlyList<LapParquetRow> rows,
        List<(string Id, Func<LapParquetRow, double> Value)> accessors)
    {
        foreach (var record in setupRecords) yield return record;
        await foreach (var sample in CompetitiveLapExporter.Samples(rows, accessors))
            yield return sample;
    }
}
