/*
 * Tests local lap storage and the lap artifact format. LapTelemetryStore keeps a telemetry.db
 * index and one parquet file per lap under laps/<session id>. A second store on the same root must
 * read back frames, capture, identity and outline. The lifecycle tests register, close, request
 * deletion and purge a no-login session, then check that its files and data are gone. The artifact
 * tests write gzip-compressed, newline-separated JSON records and edit them through Recompress to
 * show that tampered content fails to read.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Tests;

public sealed class SharedStorageTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps each test instance's root separate.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "seldevel-storage-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // An IOException during cleanup is swallowed so that a failed delete does not fail the
        // test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Frame i sits at i × 20 m, with speed 100 + offset + i, throttle cycling 0.0 to 0.9, gear
    /// cycling 2 to 5, and lap time 1000 + 500i ms. For example, frame 3 of Lap(60, 0) is at 60 m,
    /// 103 km/h, throttle 0.3, gear 5 and 2500 ms.
    /// </summary>
    private static List<TelemetryFrameSlim> Lap(int frames, float speedOffset) =>
        Enumerable.Range(0, frames).Select(i => new TelemetryFrameSlim
        {
            DistanceMeters = i * 20f,
            DistanceNorm = i / (float)frames,
            SpeedKmh = 100f + speedOffset + i,
            Throttle = (i % 10) / 10f,
            Gear = 2 + i % 4,
            Rpm = 6000f + i * 10,
            FuelLiters = 40f - i * 0.01f,
            CurrentLapTimeMs = 1000 + i * 500,
            IsValid = true,
        }).ToList();

    [Fact]
    public async Task SessionLapsAreWrittenToSqliteAndParquetAndReadBack()
    {
        var store = new LapTelemetryStore(_root);
        var sessionId = Guid.NewGuid();
        var capture = new SessionCaptureDto
        {
            CaptureProfile = "reduced",
            Schema = "ac-shm-v1",
            PresentSignals = ["ac.shared_memory"],
            Gaps = ["csp_handshake_not_observed"],
        };
        var identity = new SessionIdentity("ks_mazda_mx5_cup", "monza", SessionIdentity.Default, null);
        await store.RegisterSessionAsync(sessionId, "AssettoCorsa", "Monza", "Mazda MX-5 Cup", capture, identity);
        var first = Lap(60, 0f);
        var second = Lap(70, 5f);
        // Only this lap is saved with two outline points, which GetTrackOutlineAsync later reports
        // as a count of 2.
        await store.SaveLapFramesAsync(sessionId, 1, 1, first, [[0f, 0f], [10f, 5f]], channelMask: null);
        await store.SaveLapFramesAsync(sessionId, 2, 2, second);

        Assert.True(File.Exists(Path.Combine(_root, "telemetry.db")));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_root, "laps", sessionId.ToString("N")), "*.parquet").Length);

        // A new store on the same root shows the data was persisted, not just held in memory by
        // the first instance.
        var reader = new LapTelemetryStore(_root);
        var readFirst = await reader.LoadLapFramesAsync(sessionId, 1, 1);
        var readSecond = await reader.LoadLapFramesAsync(sessionId, 2, 2);
        Assert.Equal(first.Select(f => (f.SpeedKmh, f.Gear, f.Throttle, f.CurrentLapTimeMs)),
            readFirst.Select(f => (f.SpeedKmh, f.Gear, f.Throttle, f.CurrentLapTimeMs)));
        Assert.Equal(second.Select(f => f.SpeedKmh), readSecond.Select(f => f.SpeedKmh));
        // Lap 3 was never saved, so loading it yields an empty list instead of throwing.
        Assert.Empty(await reader.LoadLapFramesAsync(sessionId, 3, 3));

        var storedCapture = await reader.LoadSessionCaptureAsync(sessionId);
        Assert.Equal("ac-shm-v1", storedCapture!.Schema);
        Assert.Equal(["csp_handshake_not_observed"], storedCapture.Gaps);
        Assert.Equal(identity, await reader.LoadSessionIdentityAsync(sessionId));
        Assert.Equal(2, (await reader.GetTrackOutlineAsync(sessionId)).Count);
    }

    [Fact]
    public async Task AQueuedLapSaveThatFailsFailsItsCaller()
    {
        var store = new LapTelemetryStore(_root);
        var sessionId = Guid.NewGuid();
        await store.RegisterSessionAsync(sessionId, "AssettoCorsa", "Monza", "Mazda MX-5 Cup");
        Directory.CreateDirectory(Path.Combine(_root, "laps"));
        // A plain file now sits where the session's lap folder must be created, so writing the lap
        // fails.
        File.WriteAllText(Path.Combine(_root, "laps", sessionId.ToString("N")), "not a folder");

        // The queued save hands its IOException back through the task it returned, so the awaiting
        // caller sees the failure.
        await Assert.ThrowsAnyAsync<IOException>(() => store.EnqueueSaveAsync(sessionId, 1, 1, Lap(10, 0f)));
    }

    [Fact]
    public async Task DeletedNoLoginSessionIsPurgedFromTheIndexAndTheLapFiles()
    {
        var store = new LapTelemetryStore(_root);
        var sessionId = Guid.NewGuid();
        var scope = SessionOwnerScope.NoLogin;
        await store.Lifecycle.RegisterCaptureStartAsync(scope, null, sessionId, "AssettoCorsa", DateTimeOffset.UtcNow.AddMinutes(-30));
        await store.RegisterSessionAsync(sessionId, "AssettoCorsa", "Monza", "Mazda MX-5 Cup");
        await store.SaveLapFramesAsync(sessionId, 1, 1, Lap(30, 0f));
        await store.Lifecycle.MarkCaptureClosedAsync(scope, sessionId, DateTimeOffset.UtcNow);
        var owner = await store.Lifecycle.GetOwnershipAsync(scope, sessionId);
        Assert.Equal(SessionProvenance.NoLoginCapture, owner!.Provenance);

        var refused = await store.Lifecycle.RequestDeletionAsync(
            new SessionDeletionRequest(scope, sessionId, Guid.NewGuid(), DeletionReason.Manual, RemoteRequired: true));
        Assert.Equal(DeletionRequestOutcome.Rejected, refused.Outcome);
        var requested = await store.Lifecycle.RequestDeletionAsync(
            new SessionDeletionRequest(scope, sessionId, Guid.NewGuid(), DeletionReason.Manual, RemoteRequired: false));
        // Without the remote requirement, the operation is created and starts already in the
        // RemoteConfirmed phase, which lets the local purge run at once.
        Assert.Equal((DeletionRequestOutcome.Created, DeletionPhase.RemoteConfirmed), (requested.Outcome, requested.Operation.Phase));

        var purged = await new SessionLocalPurger(store.Lifecycle).PurgeAsync(scope, sessionId);
        Assert.Equal(PurgeStatus.Complete, purged.Status);
        // The check passes whether the lap folder is removed or left empty.
        Assert.False(Directory.Exists(Path.Combine(_root, "laps", sessionId.ToString("N")))
            && Directory.EnumerateFiles(Path.Combine(_root, "laps", sessionId.ToString("N"))).Any());
        Assert.Empty(await store.LoadLapFramesAsync(sessionId, 1, 1));
        // After the purge, the session is barred from further writes.
        Assert.True(await store.Lifecycle.IsSessionWriteBarredAsync(sessionId));
    }

    private static LapArtifactHeaderDto Header(string simulator = "assetto_corsa") => new()
    {
        Type = "header",
        Format = LapArtifactCodec.Format,
        SchemaVersion = LapArtifactCodec.SchemaVersion,
        ExportId = Guid.NewGuid(),
        Purpose = "challenge-entry",
        SourceSimulator = simulator,
        CarId = "ks_mazda_mx5_cup",
        TrackId = "monza",
        LayoutId = null!,
        ContentRevisions = new Dictionary<string, string>(),
        ContentFingerprints = new Dictionary<string, string> { ["car"] = new string('a', 64) },
        LapSummary = JsonSerializer.SerializeToElement(new { lapTimeMs = 90_000 }),
        CaptureProfile = "reduced",
        SoftwareVersions = new Dictionary<string, string> { ["ac"] = "1.16" },
        Channels =
        [
            new LapArtifactChannelDto
            {
                Id = "speedKmh", PrimitiveType = "float64", Unit = "km/h", Source = "ac.physics.speedKmh",
                Schema = "ac-shm-v1", Semantics = "vehicle speed", AbsenceMeaning = "not observed",
            },
        ],
        Coverage = new LapArtifactCoverageDto
        {
            CaptureProfile = "reduced",
            PresentChannelIds = ["speedKmh"],
            SourceEpochIds = [Guid.NewGuid()],
            Gaps = [],
            Provenance = [JsonSerializer.SerializeToElement(new { source = "test" })],
            TimeBase = "lap_time_ms",
        },
    };

    /// <summary>
    /// Each sample has a rising index and a speed of 100 + index; Task.Yield makes the enumeration
    /// really asynchronous.
    /// </summary>
    private static async IAsyncEnumerable<JsonElement> Samples(int count)
    {
        for (var index = 0; index < count; index++)
        {
            yield return JsonSerializer.SerializeToElement(new
            {
                type = "sample", index, timeBase = "lap_time_ms",
                values = new Dictionary<string, double> { ["speedKmh"] = 100 + index },
            });
            await Task.Yield();
        }
    }

    [Fact]
    public async Task CommittedLapIsExportedAsAnArtifactReadBackAndRefusedWhenItsHeaderIsWrong()
    {
        var rows = Lap(40, 0f).Select(LapParquetRow.FromFrame).ToList();
        var context = new CompetitiveExportContext("assetto_corsa", "ks_mazda_mx5_cup", "monza", "",
            new Dictionary<string, string>(), new Dictionary<string, string> { ["car"] = new string('b', 64) },
            new Dictionary<string, string> { ["ac"] = "1.16" }, "reduced", ["speed", "gear"], [Guid.NewGuid()],
            ["csp_handshake_not_observed"]);
        var lapId = Guid.NewGuid();
        var path = Path.Combine(_root, "exports", lapId.ToString("N") + ".mpwlap");
        // The exporter builds its rows and context into an artifact written at path and reports
        // its size and digest.
        var exported = await CompetitiveLapExporter.ExportAsync(rows, context, lapId, 20_000, path);
        Assert.Equal(new FileInfo(path).Length, exported.SizeBytes);

        var speeds = new List<double>();
        await using (var file = File.OpenRead(path))
        {
            var read = await LapArtifactCodec.ReadAsync(file,
                (sample, _) => { speeds.Add(sample.Values["speed"]!.Value.GetDouble()); return ValueTask.CompletedTask; });
            Assert.True(read.CanInterpret);
            Assert.Equal(exported.DigestSha256, read.DigestSha256);
            Assert.Equal(CompetitiveLapExporter.ExportIdFor(lapId), read.Header!.ExportId);
            // "lapTimeMs" comes first in the channel list, ahead of the context's channels "speed"
            // and "gear".
            Assert.Equal(["lapTimeMs", "speed", "gear"], read.Header.Channels.Take(3).Select(c => c.Id));
            Assert.Equal(40, read.ObservedRecordCounts["sample"]);
        }
        // The values read back match the source rows in order, one sample per row.
        Assert.Equal(rows.Select(r => (double)r.SpeedKmh), speeds);
        // Exporting again to an existing path throws instead of overwriting the file.
        await Assert.ThrowsAsync<IOException>(() => CompetitiveLapExporter.ExportAsync(rows, context, lapId, 20_000, path));

        // A header naming a simulator outside the catalogue is refused on write...
        await Assert.ThrowsAsync<InvalidDataException>(() => LapArtifactCodec.WriteAsync(new MemoryStream(),
            Header("not_a_simulator"), Samples(1), JsonSerializer.SerializeToElement(new { })));

        // ...and on read, as is a header whose channel list repeats an id.
        var tampered = await Recompress(await File.ReadAllBytesAsync(path), line => line.Replace(
            "\"channels\":[{", "\"channels\":[{\"id\":\"speed\",\"primitiveType\":\"float64\",\"unit\":\"km/h\",\"source\":\"x\",\"schema\":\"x\",\"semantics\":\"x\",\"absenceMeaning\":\"x\"},{"));
        await Assert.ThrowsAsync<InvalidDataException>(() => LapArtifactCodec.ReadAsync(new MemoryStream(tampered)));
    }

    [Fact]
    public async Task LapArtifactReadRefusesSamplesOutOfOrderAndAFooterThatDoesNotMatchTheContent()
    {
        using var artifact = new MemoryStream();
        await LapArtifactCodec.WriteAsync(artifact, Header(), Samples(3), JsonSerializer.SerializeToElement(new { }));
        var original = artifact.ToArray();
        // An unedited round trip through Recompress still reads, so the failures below come from
        // the edits themselves.
        Assert.True((await LapArtifactCodec.ReadAsync(new MemoryStream(await Recompress(original, line => line)))).CanInterpret);

        // Changing the third sample's index to 0 puts samples out of order.
        var reordered = await Recompress(original, line => line.Replace("\"index\":2,", "\"index\":0,"));
        await Assert.ThrowsAsync<InvalidDataException>(() => LapArtifactCodec.ReadAsync(new MemoryStream(reordered)));

        // Speed 101 is the second sample's value; changing it to 111 makes the content disagree
        // with the footer.
        var edited = await Recompress(original, line => line.Replace("\"speedKmh\":101", "\"speedKmh\":111"));
        await Assert.ThrowsAsync<InvalidDataException>(() => LapArtifactCodec.ReadAsync(new MemoryStream(edited)));
    }

    private static async Task<byte[]> Recompress(byte[] gzip, Func<string, string> edit)
    {
        // Recompress decompresses, applies edit to each '\n'-separated line, rejoins the lines and
        // compresses them again.
        using var input = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress);
        using var text = new StreamReader(input, Encoding.UTF8);
        var lines = (await text.ReadToEndAsync()).Split('\n').Select(edit);
        using var output = new MemoryStream();
        // leaveOpen keeps output alive after the GZipStream is disposed; disposing writes the gzip
        // trailer before ToArray copies the bytes.
        await using (var compressed = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
            await compressed.WriteAsync(Encoding.UTF8.GetBytes(string.Join('\n', lines)));
        return output.ToArray();
    }
}
