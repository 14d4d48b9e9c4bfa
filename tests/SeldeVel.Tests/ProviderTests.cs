/*
 * Tests that each simulator provider turns raw game data into a TelemetryFrame with the expected
 * identity, lap and input values. Assetto Corsa and Le Mans Ultimate pages are marshalled to temp
 * files and opened through injected memory-map factories. AMS2 pages and PISTA packets go straight
 * to their mappers, and F1 classification packets go to their reader. The iRacing map is built
 * byte by byte and handed to the SDK through its static OpenMemoryMap hook. The CSP checks cover
 * version rules and a local HTTP receiver. Every file lives in a per-instance temp directory that
 * Dispose deletes.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using IRSDKSharper;
using SeldeVel.Agent.Telemetry.Competition;
using SeldeVel.Agent.Telemetry.Providers.Ac;
using SeldeVel.Agent.Telemetry.Providers.Ams2;
using SeldeVel.Agent.Telemetry.Providers.F1;
using SeldeVel.Agent.Telemetry.Providers.IRacing;
using SeldeVel.Agent.Telemetry.Providers.Lmu;
using SeldeVel.Agent.Telemetry.Providers.Pista;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.Simulators;

namespace SeldeVel.Tests;

public sealed class ProviderTests : IDisposable
{
    /// <summary>
    /// Each test class instance gets its own fresh directory, so tests never share page files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("seldevel-providers-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AcProvider_reads_the_shared_memory_pages()
    {
        // Blank gives a fully sized struct, so only the fields the provider reads need setting
        // before it is written out as a page file.
        var physics = Blank<SPageFilePhysics>();
        physics.PacketId = 7; physics.Gas = 0.75f; physics.Brake = 0.25f; physics.Gear = 4; physics.SpeedKmh = 182f;
        var graphics = Blank<SPageFileGraphics>();
        graphics.Status = AcStatus.Live; graphics.CompletedLaps = 3; graphics.iCurrentTime = 41_250; graphics.NormalizedCarPosition = 0.5f;
        var page = Blank<SPageFileStatic>();
        page.SmVersion = "1.7"; page.Track = "ks_vallelunga"; page.TrackConfiguration = "club_circuit"; page.CarModel = "ks_mazda_mx5_cup";
        page.TrackSPlineLength = 1740f;
        // The three files stand in for the three named shared-memory pages, which OpenFile maps
        // read-only.
        File.WriteAllBytes(Path.Combine(_dir, "acpmf_physics"), Bytes(physics));
        File.WriteAllBytes(Path.Combine(_dir, "acpmf_graphics"), Bytes(graphics));
        File.WriteAllBytes(Path.Combine(_dir, "acpmf_static"), Bytes(page));

        // The factory receives the page names and strips the "Local\" prefix, which turns each one
        // into a file name in the temp directory.
        var provider = new AcProvider(name => OpenFile(name.Replace("Local\\", "")));
        Assert.True(provider.TryConnect());
        var frame = provider.ReadFrame();
        provider.Disconnect();

        Assert.NotNull(frame);
        Assert.Equal(SimulatorId.AssettoCorsa, frame.SimulatorId);
        Assert.Equal(("ks_vallelunga", "ks_mazda_mx5_cup"), (frame.TrackId, frame.CarId));
        Assert.Equal(("named", "club_circuit"), (frame.LayoutKind, frame.LayoutId));
        // The expected gear is 3 although the physics page says 4, so the provider reports one
        // less than the raw gear.
        Assert.Equal((3, 41_250, 3), (frame.LapCount, frame.CurrentLapTimeMs, frame.Gear));
        Assert.Equal((0.75f, 0.25f, 182f), (frame.Throttle, frame.Brake, frame.SpeedKmh));
        Assert.True(frame.DistanceIsLapSpline);
        // Distance comes from the spline position times the spline length: 0.5 × 1740 = 870
        // metres.
        Assert.Equal(870f, frame.DistanceTraveled);
    }

    [Fact]
    public void Ams2FrameMapper_maps_the_page_the_game_writes()
    {
        var page = Blank<Ams2SharedMemory>();
        // The mapper works on the struct alone, with no memory map, so only fields it reads are
        // filled.
        page.mVersion = 14; page.mGameState = 2; page.mSessionState = (uint)Ams2SessionState.Race;
        // The viewed index is 1, so lap count and lap distance come from mParticipantInfo[1], not
        // entry 0.
        page.mNumParticipants = 2; page.mViewedParticipantIndex = 1;
        page.mParticipantInfo[1].mLapsCompleted = 5; page.mParticipantInfo[1].mCurrentLapDistance = 1200f;
        Encoding.UTF8.GetBytes("Ginetta G55 GT4").CopyTo(page.mCarName, 0);
        Encoding.UTF8.GetBytes("Interlagos").CopyTo(page.mTrackLocation, 0);
        Encoding.UTF8.GetBytes("GP").CopyTo(page.mTrackVariation, 0);
        page.mThrottle = 0.9f; page.mBrake = 0.05f; page.mSpeed = 50f; page.mGear = 5; page.mTrackLength = 4309f;

        var frame = Ams2FrameMapper.Map(page);

        Assert.Equal(SimulatorId.AMS2, frame.SimulatorId);
        // The track name is formed from location and variation as "Interlagos (GP)".
        Assert.Equal(("Interlagos (GP)", "Ginetta G55 GT4"), (frame.TrackName, frame.CarModel));
        Assert.Equal((5, 5, "Race"), (frame.LapCount, frame.Gear, frame.SessionType));
        // mSpeed is in metres per second: 50 × 3.6 = 180 km/h.
        Assert.Equal((0.9f, 0.05f, 180f), (frame.Throttle, frame.Brake, frame.SpeedKmh));
        Assert.Equal(1200f, frame.DistanceTraveled);
    }

    [Fact]
    public void LmuProvider_reads_the_game_object_through_its_mapper()
    {
        var page = Blank<LmuObjectOut>();
        Encoding.UTF8.GetBytes("Circuit de Spa-Francorchamps").CopyTo(page.Scoring.ScoringInfo.TrackName, 0);
        page.Scoring.ScoringInfo.NumVehicles = 1;
        page.Scoring.ScoringInfo.Session = 10;
        // The player flag marks which scoring entry supplies lap count and place.
        page.Scoring.Vehicles[0].IsPlayer = true;
        page.Scoring.Vehicles[0].TotalLaps = 6;
        page.Scoring.Vehicles[0].Place = 2;
        Encoding.UTF8.GetBytes("#51 Ferrari 499P").CopyTo(page.Scoring.Vehicles[0].VehicleName, 0);
        page.Telemetry.ActiveVehicles = 1;
        page.Telemetry.PlayerHasVehicle = true;
        page.Telemetry.Vehicles[0].UnfilteredThrottle = 0.6;
        page.Telemetry.Vehicles[0].UnfilteredBrake = 0.3;
        page.Telemetry.Vehicles[0].Gear = 3;
        page.Telemetry.Vehicles[0].ElapsedTime = 100;
        // Lap time is elapsed minus lap start: 100 − 62.5 = 37.5 s, asserted as 37_500 ms.
        page.Telemetry.Vehicles[0].LapStartEt = 62.5;
        Encoding.UTF8.GetBytes("Ferrari 499P").CopyTo(page.Telemetry.Vehicles[0].VehicleModel, 0);
        var path = Path.Combine(_dir, LmuObjectOut.MapName);
        File.WriteAllBytes(path, Bytes(page));

        // The factory ignores the requested name and always opens the single file written under
        // MapName.
        var provider = new LmuProvider(_ => OpenFile(LmuObjectOut.MapName));
        Assert.True(provider.TryConnect());
        var frame = provider.ReadFrame();
        provider.Disconnect();

        Assert.NotNull(frame);
        Assert.Equal(SimulatorId.LeMansUltimate, frame.SimulatorId);
        Assert.Equal(("Circuit de Spa-Francorchamps", "Ferrari 499P"), (frame.TrackName, frame.CarModel));
        Assert.Equal((6, 2, 3, "Race"), (frame.LapCount, frame.Position, frame.Gear, frame.SessionType));
        // The telemetry inputs are doubles in the page and come out as the float values 0.6 and
        // 0.3.
        Assert.Equal((0.6f, 0.3f, 37_500), (frame.Throttle, frame.Brake, frame.CurrentLapTimeMs));
        Assert.True(frame.Lmu!.TelemetryAdvanced);
    }

    [Fact]
    public void Pista_packet_decodes_and_maps_against_the_verified_catalog()
    {
        // The catalog holds one verified track and maps the car name "Formula Vee" to the id
        // "fvee".
        var track = new PistaTrackReference("interlagos_gp", "Interlagos", "GP", 4309, 0);
        var catalog = new PistaMetadataCatalog("pista-test", "1.0", 1,
            new Dictionary<string, string>(), [track], new Dictionary<string, string> { ["Formula Vee"] = "fvee" });
        var bytes = PistaPacketBytes(sequence: 9, laps: 2, "Formula Vee", "Interlagos", "GP", 4309);

        Assert.True(PistaPacketDecoder.TryDecode(bytes, out var packet));
        // With no selection, the mapper resolves track and car from the packet strings through the
        // catalog.
        var frame = new PistaFrameMapper(catalog).Map(packet!, selection: null);

        Assert.NotNull(frame);
        Assert.Equal(SimulatorId.PISTAMotorsport, frame.SimulatorId);
        Assert.Equal(("interlagos_gp", "fvee", "Interlagos / GP"), (frame.TrackId, frame.CarId, frame.TrackName));
        // Gear 3 and lap time 61_000 are the ints written at offsets 24 and 124 by
        // PistaPacketBytes.
        Assert.Equal((2, 3, 61_000), (frame.LapCount, frame.Gear, frame.CurrentLapTimeMs));
        // Speed 120 and throttle and brake 0.5 and 0.2 are the floats written at offsets 20, 40
        // and 44.
        Assert.Equal((0.5f, 0.2f, 120f), (frame.Throttle, frame.Brake, frame.SpeedKmh));

        // "Kart" has no entry in the car map, so this decoded packet must map to null instead of a
        // frame.
        var unknownCar = PistaPacketBytes(sequence: 10, laps: 2, "Kart", "Interlagos", "GP", 4309);
        Assert.True(PistaPacketDecoder.TryDecode(unknownCar, out var other));
        Assert.Null(new PistaFrameMapper(catalog).Map(other!, selection: null));
    }

    [Fact]
    public void F1_final_classification_reads_the_2024_and_the_2025_entries()
    {
        // The 2025 entry is one byte longer than the 2024 entry, which moves the best lap time
        // from offset 6 to 7.
        foreach (var (format, stride, bestLapAt) in new[] { (2024, 45, 6), (2025, 46, 7) })
        {
            // The packet is the header, one count byte, then room for MaxCars(format) entries of
            // the given stride.
            var packet = new byte[F1UdpPackets.HeaderSize + 1 + F1UdpPackets.MaxCars(format) * stride];
            // A count of 1 means only the first entry is read.
            packet[F1UdpPackets.HeaderSize] = 1;
            var car = packet.AsSpan(F1UdpPackets.HeaderSize + 1, stride);
            (car[0], car[1], car[5]) = (1, 3, 3);
            // The best lap time is written as a little-endian uint32 at the format's offset, so a
            // wrong offset would show up as a different number.
            BinaryPrimitives.WriteUInt32LittleEndian(car[bestLapAt..], 78_123);
            // The header carries the packet format and its last two digits (24 or 25), plus the
            // final classification packet id that the reader needs.
            var header = new F1UdpPackets.Header(format, format % 100, F1UdpPackets.PacketIdFinalClassification, 1, 0, 0);

            Assert.True(F1UdpPackets.TryReadFinalClassification(packet, header, out var cars, out var entries));
            Assert.Equal((1, new F1UdpPackets.FinalClassificationEntry(1, 3, 3, 78_123)), (cars, entries[0]));
        }
    }

    [Fact]
    public void IRacingProvider_reads_telemetry_through_the_sdk()
    {
        var path = Path.Combine(_dir, "irsdk");
        // DriverCarIdx is 1, so the player's name and car must come from the second driver entry,
        // not the first.
        File.WriteAllBytes(path, IRacingMap(
            "---\nWeekendInfo:\n TrackName: lagunaseca\nDriverInfo:\n DriverCarIdx: 1\n Drivers:\n - CarIdx: 0\n   UserName: Other\n   CarScreenName: Other car\n - CarIdx: 1\n   UserName: Test Driver\n   CarScreenName: Mazda MX-5 Cup\n   CarPath: mx5 mx52016\n...\n",
            ("Throttle", 0.8f), ("Brake", 0.1f), ("Speed", 30f), ("Lap", 4), ("Gear", 2), ("LapCurrentLapTime", 52.5f),
            ("VelocityX", 12f), ("VelocityY", 3f)));
        // This sets a static hook on IRacingSdk, so every later SDK connection in the process
        // opens this file read-only.
        IRacingSdk.OpenMemoryMap = () => MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);

        var provider = new IRacingProvider();
        Assert.True(provider.TryConnect());
        SeldeVel.Shared.Telemetry.TelemetryFrame? frame = null;
        // A frame may not be ready on the first reads, so the loop polls up to 100 times with 20
        // ms pauses, about two seconds in all.
        for (var i = 0; i < 100 && frame is null; i++)
        {
            frame = provider.ReadFrame();
            if (frame is null) Thread.Sleep(20);
        }
        provider.Disconnect();

        Assert.NotNull(frame);
        Assert.Equal(SimulatorId.iRacing, frame.SimulatorId);
        Assert.Equal(("lagunaseca", "Mazda MX-5 Cup", "Test Driver"), (frame.TrackName, frame.CarModel, frame.PlayerName));
        Assert.Equal((4, 2, 52_500), (frame.LapCount, frame.Gear, frame.CurrentLapTimeMs));
        // Speed is given as 30 m/s and asserted as 30 × 3.6 = 108 km/h, and lap time 52.5 s as
        // 52_500 ms.
        Assert.Equal((0.8f, 0.1f, 108f), (frame.Throttle, frame.Brake, frame.SpeedKmh));
        // The velocity variables are present in the map, yet the expected world X and Z stay 0.
        Assert.Equal((0f, 0f), (frame.CarWorldX, frame.CarWorldZ));
    }

    [Fact]
    public void CspVersionPolicy_applies_the_minimum_and_profile_entries()
    {
        Assert.True(CspVersionPolicy.MeetsMinimum("0.2.11"));
        // A leading "v" and a "-preview1" suffix are accepted; "unknown" is not parsed as meeting
        // the minimum.
        Assert.True(CspVersionPolicy.MeetsMinimum("v0.2.12-preview1"));
        Assert.False(CspVersionPolicy.MeetsMinimum("0.2.9"));
        Assert.False(CspVersionPolicy.MeetsMinimum("unknown"));
        // An entry ending in "+" accepts that version or later; an entry without it matches only
        // that exact version, so 0.2.11 is refused.
        Assert.True(CspVersionPolicy.ProfileAcceptsVersion(["0.2.10", "0.3.0+"], "0.3.1"));
        Assert.True(CspVersionPolicy.ProfileAcceptsVersion(["0.2.10", "0.3.0+"], "0.2.10"));
        Assert.False(CspVersionPolicy.ProfileAcceptsVersion(["0.2.10", "0.3.0+"], "0.2.11"));
        Assert.Equal("0.3.0", CspVersionPolicy.MinimumOfEntry("0.3.0+"));
        Assert.Null(CspVersionPolicy.MinimumOfEntry("0.3.0"));
        Assert.True(CspVersionPolicy.ProfileAcceptsBuild(["3100+"], "3120"));
        // The same "+" rule holds for builds: "3100+" accepts 3120, while plain "3100" does not.
        Assert.False(CspVersionPolicy.ProfileAcceptsBuild(["3100"], "3120"));
    }

    [Fact]
    public async Task CspReceiver_announces_its_endpoint_and_queues_only_tokened_envelopes()
    {
        var limits = new BootstrapProtocolLimitsV1(4096, 8192, 16, 65536, 8, 8192, 8);
        var descriptorPath = Path.Combine(_dir, "endpoint.json");
        await using var receiver = new CspCompetitionReceiver();
        // Starting the receiver writes an endpoint descriptor file at descriptorPath, which the
        // next line checks for the personal kind.
        var descriptor = await receiver.StartPersonalAsync(new CspPersonalSessionOptions(Guid.NewGuid(), descriptorPath, limits, limits));
        Assert.Contains(CspCompetitionReceiver.PersonalKind, File.ReadAllText(descriptorPath));

        using var http = new HttpClient();
        async Task<int> Post(string body, string? token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, descriptor.Endpoint) { Content = new StringContent(body) };
            if (token is not null) request.Headers.Add(descriptor.TokenHeader, token);
            return (int)(await http.SendAsync(request)).StatusCode;
        }
        const string hello = "{\"type\":\"hello\",\"appEpochId\":\"e1\",\"sequence\":1,\"payload\":{}}";
        // Wrong token gives 401. The first valid hello gives 202. Repeating sequence 1 gives 409.
        // A body missing its fields gives 400.
        Assert.Equal(401, await Post(hello, "wrong"));
        Assert.Equal(202, await Post(hello, descriptor.Token));
        Assert.Equal(409, await Post(hello, descriptor.Token));
        Assert.Equal(400, await Post("{\"type\":\"hello\"}", descriptor.Token));

        // Only the accepted envelope is queued; rejected posts leave nothing to read but a
        // diagnostic each.
        Assert.True(receiver.TryRead(out var observation));
        Assert.Equal(("hello", "e1", 1L), (observation!.MessageType, observation.AppEpochId, observation.Sequence));
        Assert.False(receiver.TryRead(out _));
        // The two diagnostics come in post order: the repeated sequence, then the incomplete
        // envelope. The unauthorized post adds none.
        Assert.Equal(["sequence_regression", "envelope_invalid"], receiver.Diagnostics.Select(d => d.Code));
        await receiver.DisposeAsync();
        // Disposing the receiver removes its descriptor file.
        Assert.False(File.Exists(descriptorPath));
    }

    private MemoryMappedFile OpenFile(string name) =>
        MemoryMappedFile.CreateFromFile(Path.Combine(_dir, name), FileMode.Open, null, 0, MemoryMappedFileAccess.Read);

    // A zeroed struct with every fixed array allocated, as marshalling a blank page gives it.
    private static T Blank<T>() where T : struct
    {
        // The buffer is pinned so its address stays fixed while the struct is marshalled out of
        // it.
        var handle = GCHandle.Alloc(new byte[Marshal.SizeOf<T>()], GCHandleType.Pinned);
        try { return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject()); }
        finally { handle.Free(); }
    }

    private static byte[] Bytes<T>(T value) where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        // fDeleteOld is false because the target buffer is freshly allocated and holds nothing to
        // release.
        try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }
        return bytes;
    }

    // The 1376-byte PISTA packet, at the offsets PistaPacketDecoder reads.
    private static byte[] PistaPacketBytes(int sequence, int laps, string vehicle, string track, string layout, double length)
    {
        var b = new byte[PistaPacket.ByteCount];
        void I(int at, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), v);
        void F(int at, float v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(at), v);
        void T(int at, string v) => Encoding.UTF8.GetBytes(v).CopyTo(b, at);
        // Magic, protocol version, byte count, accepted status and sequence lead the packet, ahead
        // of the data fields.
        I(0, PistaPacket.Magic); I(4, PistaPacket.ProtocolVersion); I(8, PistaPacket.ByteCount);
        I(12, PistaPacketStatus.Accepted); I(16, sequence);
        // A current UTC timestamp is written as ticks at offset 32.
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(32), DateTime.UtcNow.Ticks);
        F(20, 120f); I(24, 3); I(28, 6500); F(40, 0.5f); F(44, 0.2f); F(52, -0.25f); F(72, 0.25f); F(80, 20f); F(84, 40f);
        I(124, 61_000); I(136, 2); I(152, laps); I(156, 1);
        // Strings are written as UTF-8 into fixed slots; the rest of each slot stays zero from the
        // new array.
        T(168, vehicle); T(424, track); T(680, layout);
        BinaryPrimitives.WriteDoubleLittleEndian(b.AsSpan(936), length);
        return b;
    }

    // An iRacing memory map: header, one telemetry buffer, variable headers and session YAML.
    private static byte[] IRacingMap(string yaml, params (string Name, object Value)[] variables)
    {
        // Variable headers start at 112 and are 144 bytes each. Values go in the buffer at 4096
        // and YAML at 8192, with 4096 bytes allowed for it.
        const int varHeaders = 112, bufferOffset = 4096, yamlOffset = 8192;
        var b = new byte[yamlOffset + 4096];
        void I(int at, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), v);
        // The fields at 16 and 20 give the YAML length and offset; 24 to 36 give the variable
        // count, header offset and buffer length (4 bytes per variable).
        I(0, 2); I(4, 1); I(8, 60); I(12, 1); I(16, yaml.Length); I(20, yamlOffset);
        I(24, variables.Length); I(28, varHeaders); I(32, 1); I(36, variables.Length * 4);
        I(48, 1); I(52, bufferOffset);
        for (var i = 0; i < variables.Length; i++)
        {
            var at = varHeaders + i * 144;
            var isInt = variables[i].Value is int;
            // Each variable gets type 2 for an int or 4 for anything else, an offset of i × 4 in
            // the buffer and a count of 1.
            I(at, isInt ? 2 : 4); I(at + 4, i * 4); I(at + 8, 1);
            Encoding.ASCII.GetBytes(variables[i].Name).CopyTo(b, at + 16);
            if (isInt) I(bufferOffset + i * 4, (int)variables[i].Value);
            else BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(bufferOffset + i * 4), (float)variables[i].Value);
        }
        Encoding.Latin1.GetBytes(yaml).CopyTo(b, yamlOffset);
        return b;
    }
}
