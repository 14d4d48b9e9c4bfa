using System.Buffers.Binary;

namespace SeldeVel.Agent.Telemetry.Providers.F1;

/// <summary>
/// Pure parser for the subset of EA F1 UDP binary packets SeldeVel uses: the lead-in header,
/// per-participant Car Telemetry (id 6), participants (id 4), session info (id 1),
/// per-participant Lap Data (id 2), per-participant Car Status (id 7), Final Classification
/// (id 8), Session History (id 11) and Car Telemetry 2 (id 16). Stateless and
/// IO-free (no sockets) to keep it unit-testable with synthetic datagrams. All multi-byte values
/// are little-endian per the F1 UDP spec; offsets are fixed within each packet's format but the
/// struct size differs per game year (see <see cref="IsSupportedFormat"/>).
/// </summary>
internal static class F1UdpPackets
{
    /// <summary>Size of the packet lead-in header.</summary>
    public const int HeaderSize = 29;
    // packetFormat:2 + gameYear:1 + gameMajorVersion:1 + gameMinorVersion:1 + packetVersion:1 +
    // packetId:1 + sessionUid:8 + sessionTime:4 + frameIdentifier:4 + overallFrameIdentifier:4 +
    // playerCarIndex:1 + secondaryPlayerCarIndex:1
    // = 29 bytes, i.e. playerCarIndex is the second-to-last byte (offset 27).
    private const int PlayerCarIndexOffset = 27;

    /// <summary>EA's fixed default UDP port for F1 telemetry.</summary>
    public const int DefaultPort = 20777;

    public const int PacketIdSession = 1;
    public const int PacketIdLapData = 2;
    public const int PacketIdParticipants = 4;
    public const int PacketIdCarTelemetry = 6;
    public const int PacketIdCarStatus = 7;
    public const int PacketIdFinalClassification = 8;
    public const int PacketIdSessionHistory = 11;
    public const int PacketIdCarTelemetry2 = 16;

    // Car Telemetry trailing fields: mfdPanelIndex:1, mfdPanelIndexSecondaryPlayer:1, suggestedGear:1.
    private const int CarTelemetryTrailing = 3;
    // CarTelemetryData: speed:2, throttle:4, steer:4, brake:4, clutch:1, gear:1,
    // engineRPM:2, drs:1 => the fields read here end at offset 19.
    private const int CarTelemetryMinStride = 19;

    // Car Telemetry 2 (packet 16, F1 2026): per-car entry size and regulationSet offset.
    private const int CarTelemetry2Stride = 10;
    /// <summary>
    /// regulationSet is the ninth byte of the 10-byte Car Telemetry 2 entry.
    /// </summary>
    private const int Regulations2026Offset = 8;

    // LapData trailing fields: timeTrialPBCarIdx:1, timeTrialRivalCarIdx:1.
    private const int LapDataTrailing = 2;

    // Per-car arrays are 22 wide before F1 2026 and 24 wide from F1 2026 on.
    public static int MaxCars(int packetFormat) => packetFormat >= 2026 ? 24 : 22;

    // F1 Session Data fields after the lead-in (header-relative offsets = protocol offset - 29).
    private const int SessionTrackTemperature = 1;   // protocol 30
    private const int SessionAirTemperature = 2;     // protocol 31
    private const int SessionTotalLaps = 3;          // protocol 32
    private const int SessionTrackLength = 4;        // protocol 33
    private const int SessionType = 6;               // protocol 35
    private const int SessionTrackId = 7;            // protocol 36 (-1 unknown)
    private const int SessionFormula = 8;            // protocol 37
    private const int SessionTimeLeft = 9;           // protocol 38 (uint16 seconds)
    private const int SessionGamePaused = 14;        // protocol 43
    private const int SessionIsSpectating = 15;      // protocol 44 (1 = spectating)
    private const int SessionMinBody = 16;           // protocol 45, minimum body read here

    // Participants: fields after the lead-in, within each ParticipantData entry.
    private const int ParticipantsLeading = 1;       // numActiveCars:1
    private const int ParticipantNameLength = 32;    // char name[32], nul-padded UTF-8

    // Session History: body starts with carIdx:1, numLaps:1, numTyreStints:1, then the
    // 1-based lap numbers of the best lap and of the best sectors 1-3 (body +3..+6).
    private const int SessionHistoryMetaSize = 7;    // body bytes before the lap history
    private const int LapHistoryStride = 14;         // uint32 lapTime + uint16 s1 + uint8 s1min + uint16 s2 + uint8 s2min + uint16 s3 + uint8 s3min + validity
    private const int MaxLapsInHistory = 100;
    // Header, meta and 100 laps; compared with the whole datagram.
    private const int SessionHistoryMinSize = 1436;

    // Final Classification: numCars lead byte, then fixed-size FinalClassificationData entries.
    private const int FinalClassificationLeading = 1;  // numCars:1
    private const int FinalClassificationStride = 46;

    // Car Status: fields within each CarStatusData entry.
    private const int StatusFrontBrakeBias = 3;      // 0..100 percent toward front
    private const int StatusPitLimiter = 4;
    private const int StatusFuelInTank = 5;
    private const int StatusFuelCapacity = 9;
    private const int StatusMaxRpm = 17;
    private const int StatusActualTyreCompound = 25;
    private const int StatusVisualTyreCompound = 26;
    // Minimum stride to read through visualTyreCompound (the last field used here).
    private const int StatusMinStride = 27;

    /// <summary>True if <paramref name="packetFormat"/> is one this parser understands.</summary>
    public static bool IsSupportedFormat(int packetFormat) =>
        packetFormat is 2023 or 2024 or 2025 or 2026;

    /// <summary>
    /// True for the result statuses 3 through 7, which are treated as terminal.
    /// </summary>
    public static bool IsTerminalResultStatus(int resultStatus) => resultStatus is >= 3 and <= 7;

    /// <summary>
    /// Laps completed for a car: one less than the lap being driven, or the lap number itself
    /// once the car has a terminal result status. <paramref name="sessionTotalLaps"/> is the
    /// packet's totalLaps (0 = no lap limit); when set, the result is capped at it.
    /// </summary>
    public static int CompletedLapsFrom(int currentLapNumber, int resultStatus,
        int sessionTotalLaps = 0)
    {
        // Zero or a negative lap number means no lap has started, so nothing is completed.
        if (currentLapNumber <= 0)
        {
            return 0;
        }

        // A car on lap 5 has completed 4 laps. With a terminal status, lap 5 counts as done, so
        // the result is 5. With totalLaps 3, either result is capped to 3.
        var completed = IsTerminalResultStatus(resultStatus) ? currentLapNumber : currentLapNumber - 1;
        if (sessionTotalLaps > 0 && completed > sessionTotalLaps)
        {
            completed = sessionTotalLaps;
        }
        return completed;
    }

    /// <summary>Parses the common lead-in header. Returns false if the datagram is too short
    /// or uses an unsupported packetFormat.</summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> data, out Header header)
    {
        header = default;
        if (data.Length < HeaderSize)
        {
            return false;
        }
        // packetFormat is the first two bytes. Unknown years are rejected here, so every
        // per-packet reader can assume a known format.
        var packetFormat = BinaryPrimitives.ReadUInt16LittleEndian(data);
        if (!IsSupportedFormat(packetFormat))
        {
            return false;
        }

        header = new Header(
            packetFormat,
            GameYear: data[2],
            PacketId: data[6],
            SessionUid: BinaryPrimitives.ReadUInt64LittleEndian(data[7..]),
            SessionTime: BitConverter.ToSingle(data[15..]),
            PlayerCarIndex: data[PlayerCarIndexOffset]);
        return true;
    }

    /// <summary>
    /// The fields this agent extracts for the player car from a Car Telemetry (id 6) packet,
    /// plus the speed of every car in the packet.
    /// </summary>
    public static bool TryReadCarTelemetry(
        ReadOnlySpan<byte> data,
        in Header header,
        out CarTelemetry telemetry,
        out int[] speedsKmh)
    {
        telemetry = default;
        speedsKmh = Array.Empty<int>();

        if (!TryGetCarStride(data, header, CarTelemetryTrailing, 0, out var stride, out var car))
        {
            return false;
        }
        // Reads go up to car[18] (drs), so any shorter stride would overrun the entry.
        if (stride < CarTelemetryMinStride)
        {
            return false;
        }

        var maxCars = MaxCars(header.PacketFormat);
        speedsKmh = new int[maxCars];
        for (var i = 0; i < maxCars; i++)
        {
            // The stride came from the datagram length, so every car's slice fits. The speed of
            // each slot is read, including slots that are unused.
            if (!TrySliceAt(data, header, stride, 0, i, out var peerCar))
            {
                return false;
            }
            // speed is the first field of each per-car block.
            speedsKmh[i] = BinaryPrimitives.ReadUInt16LittleEndian(peerCar);
        }

        // A 60-byte CarTelemetryData entry carries per-wheel brake temperatures (uint16 at +22),
        // tyre surface and inner temperatures (uint8 at +30 and +34) and tyre pressures
        // (float psi at +40). Wheel order RL, RR, FL, FR. Other strides leave them zeroed.
        bool hasWheelTemps;
        float[] brakeTempC, tyreSurface, tyreInner, tyrePressureBar;
        if (stride == 60)
        {
            hasWheelTemps = true;
            brakeTempC = new float[4];
            tyreSurface = new float[4];
            tyreInner = new float[4];
            tyrePressureBar = new float[4];
            for (var i = 0; i < 4; i++)
            {
                // Brake temperatures are read at +22, +24, +26 and +28. Tyre surface temperatures
                // are at +30..+33 and inner temperatures at +34..+37. Pressures are at +40, +44,
                // +48 and +52, so the last float ends at 56, inside the 60-byte entry.
                brakeTempC[i] = BinaryPrimitives.ReadUInt16LittleEndian(car[(21 + 1 + i * 2)..]);
                tyreSurface[i] = car[29 + 1 + i];    // uint8 each
                tyreInner[i] = car[33 + 1 + i];      // uint8 each
                // psi to bar.
                tyrePressureBar[i] =
                    BitConverter.ToSingle(car[(39 + 1 + i * 4)..]) / 14.503774f;
            }
        }
        else
        {
            hasWheelTemps = false;
            // The arrays are still four wide, so consumers can index RL..FR without checking
            // HasWheelTemps first.
            brakeTempC = new float[4];
            tyreSurface = new float[4];
            tyreInner = new float[4];
            tyrePressureBar = new float[4];
        }

        telemetry = new CarTelemetry(
            SpeedKmh: BinaryPrimitives.ReadUInt16LittleEndian(car),
            Throttle: BitConverter.ToSingle(car[2..]),
            Steer: BitConverter.ToSingle(car[6..]),
            Brake: BitConverter.ToSingle(car[10..]),
            ClutchPercent: car[14],
            Gear: (sbyte)car[15],
            EngineRpm: BinaryPrimitives.ReadUInt16LittleEndian(car[16..]),
            DrsOpen: car[18] == 1,
            HasWheelTemps: hasWheelTemps,
            BrakeTempC: brakeTempC,
            TyreSurfaceC: tyreSurface,
            TyreInnerC: tyreInner,
            TyrePressureBar: tyrePressureBar);
        return true;
    }

    /// <summary>
    /// Reads F1 2026's <c>regulationSet</c> from the player car's Car Telemetry 2 (packet 16)
    /// entry: 1 = 2026 regulations. Returns false for any earlier format or a too-short
    /// datagram; <paramref name="is2026"/> then keeps its default false.
    /// </summary>
    public static bool TryReadIs2026Regulations(ReadOnlySpan<byte> data, in Header header, out bool is2026)
    {
        is2026 = false;
        // Earlier formats have no Car Telemetry 2 packet, so is2026 stays false and the caller
        // gets false.
        if (header.PacketFormat < 2026)
        {
            return false;
        }
        // The entry is fixed at 10 bytes with no leading or trailing fields. Only the player's
        // entry is read.
        if (!TryGetCarRecord(data, header, CarTelemetry2Stride, 0, 0, out var record))
        {
            return false;
        }

        is2026 = record[Regulations2026Offset] == 1;
        return true;
    }

    /// <summary>Offset of lapDistance within a Lap Data entry for each known per-car stride;
    /// -1 for an unknown layout.</summary>
    private static int LapDistanceOffset(int stride) => stride switch
    {
        50 => 18,
        52 => 20,
        57 => 20,
        _ => -1,
    };

    /// <summary>Timing fields for the player car from a Lap Data (id 2) packet.</summary>
    public static bool TryReadLapData(ReadOnlySpan<byte> data, in Header header, out LapData lap)
        => TryReadLapField(data, header, out lap, out _);

    /// <summary>
    /// Reads every car's Lap Data entry, plus the full timing block of the player car.
    /// </summary>
    public static bool TryReadLapField(
        ReadOnlySpan<byte> data,
        in Header header,
        out LapData playerLap,
        out LapFieldEntry[] field)
    {
        playerLap = default;
        field = Array.Empty<LapFieldEntry>();
        if (!TryGetCarStride(data, header, LapDataTrailing, 0, out var stride, out _))
        {
            return false;
        }
        var distanceOffset = LapDistanceOffset(stride);
        if (distanceOffset < 0)
        {
            // A stride-derived layout not in the table is rejected rather than read at guessed
            // offsets.
            return false;   // unknown year format: trust nothing over guessed offsets
        }

        var maxCars = MaxCars(header.PacketFormat);
        field = new LapFieldEntry[maxCars];
        for (var i = 0; i < maxCars; i++)
        {
            if (!TrySliceAt(data, header, stride, 0, i, out var car))
            {
                return false;
            }
            if (car.Length < stride)
            {
                return false;
            }

            // carPosition sits 12 bytes after lapDistance, and the other status fields are read
            // relative to it. With stride 52, distance is at 20 and position at 32. The lap number
            // is at 33, pit status at 34, the sector at 36 and the invalid flag at 37. Driver
            // status is at 44 and result status at 45.
            var statusBase = distanceOffset + 12;
            var entry = new LapFieldEntry(
                CarPosition: car[statusBase],
                CurrentLapNumber: car[statusBase + 1],
                LastLapTimeMs: (int)BinaryPrimitives.ReadUInt32LittleEndian(car),
                CurrentLapTimeMs: (int)BinaryPrimitives.ReadUInt32LittleEndian(car[4..]),
                LapDistanceMetres: BitConverter.ToSingle(car[distanceOffset..]),
                CurrentLapInvalid: car[statusBase + 5] == 1,
                ResultStatus: car[statusBase + 13]);
            field[i] = entry;

            // The player index was already validated by TryGetCarStride above, so on success this
            // branch runs exactly once and playerLap is always filled.
            if (i == header.PlayerCarIndex)
            {
                playerLap = new LapData(
                    LastLapTimeMs: BinaryPrimitives.ReadUInt32LittleEndian(car),
                    CurrentLapTimeMs: BinaryPrimitives.ReadUInt32LittleEndian(car[4..]),
                    Sector1TimeMs: ReadSectorMs(car, 8),
                    Sector2TimeMs: ReadSectorMs(car, 11),
                    LapDistanceMetres: entry.LapDistanceMetres,
                    TotalDistanceMetres: BitConverter.ToSingle(car[(distanceOffset + 4)..]),
                    CarPosition: entry.CarPosition,
                    CurrentLapNumber: entry.CurrentLapNumber,
                    PitStatus: car[statusBase + 2],
                    SectorIndex: car[statusBase + 4],
                    CurrentLapInvalid: entry.CurrentLapInvalid,
                    DriverStatus: car[statusBase + 12],
                    ResultStatus: entry.ResultStatus);
            }
        }
        return true;
    }

    /// <summary>
    /// The milliseconds part plus whole minutes. For example, 25300 ms with a minutes byte of 1
    /// gives 25300 + 60000 = 85300 ms.
    /// </summary>
    private static int ReadSectorMs(ReadOnlySpan<byte> car, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(car[offset..]) + car[offset + 2] * 60000;

    /// <summary>
    /// Reads the session object fields this agent exposes. Offsets are body-relative
    /// (protocol offset - 29). Returns false for any other packet or a body shorter than
    /// <see cref="SessionMinBody"/> bytes.
    /// </summary>
    public static bool TryReadSession(ReadOnlySpan<byte> data, in Header header, out SessionInfo session)
    {
        session = default;
        // The reads below go up to body[15], so the datagram must be at least 29 + 16 = 45 bytes.
        if (header.PacketId != PacketIdSession || data.Length < HeaderSize + SessionMinBody)
        {
            return false;
        }

        var body = data[HeaderSize..];
        session = new SessionInfo(
            TrackId: (sbyte)body[SessionTrackId],
            SessionType: body[SessionType],
            TotalLaps: body[SessionTotalLaps],
            TrackLengthMetres: BinaryPrimitives.ReadUInt16LittleEndian(body[SessionTrackLength..]),
            SessionTimeLeftSeconds: BinaryPrimitives.ReadUInt16LittleEndian(body[SessionTimeLeft..]),
            AirTemperature: (sbyte)body[SessionAirTemperature],
            TrackTemperature: (sbyte)body[SessionTrackTemperature],
            GamePaused: body[SessionGamePaused] == 1,
            Spectating: body[SessionIsSpectating] == 1,
            SafetyCarStatus: 0,  // not read from the packet
            Formula: body[SessionFormula]);
        return true;
    }

    /// <summary>
    /// Parses every car's name, team id, driver id, and AI-controlled flag from a
    /// Participants (id 4) packet. F1 2026 widens the ids to two bytes. Slots at or past
    /// numActiveCars with an empty name stay null.
    /// </summary>
    public static bool TryReadParticipants(
        ReadOnlySpan<byte> data,
        in Header header,
        out int numActiveCars,
        out Participant?[] participants)
    {
        numActiveCars = 0;
        participants = Array.Empty<Participant?>();
        // This guarantees the numActiveCars byte at offset 29 exists before it is read.
        if (data.Length < HeaderSize + ParticipantsLeading)
        {
            return false;
        }

        if (!TryGetCarStride(data, header, 0, ParticipantsLeading, out var stride, out _))
        {
            return false;
        }

        numActiveCars = data[HeaderSize];
        var maxCars = MaxCars(header.PacketFormat);
        // A count larger than the array is capped, so it can never make the empty-slot check below
        // cover more slots than exist.
        if (numActiveCars > maxCars)
        {
            numActiveCars = maxCars;
        }

        var wideIds = header.PacketFormat >= 2026;
        var idWidth = wideIds ? 2 : 1;
        var driverIdOffset = ParticipantsLeading;
        var teamIdOffset = ParticipantsLeading + idWidth * 2;
        // driverId sits right after the AI flag, teamId two ids later, and the name 3 bytes after
        // the third id. That puts the name at offset 7 for one-byte ids and 10 for two-byte ids,
        // so a stride of at least 39 or 42 is needed.
        var nameOffset = ParticipantsLeading + idWidth * 3 + 3;
        if (stride < nameOffset + ParticipantNameLength)
        {
            return false;   // entry too short to hold the name
        }

        participants = new Participant?[maxCars];
        for (var i = 0; i < maxCars; i++)
        {
            if (!TrySliceAt(data, header, stride, ParticipantsLeading, i, out var car))
            {
                return false;
            }

            var nameBytes = car.Slice(nameOffset, ParticipantNameLength);
            // The name stops at the first nul byte. A name with no nul uses all 32 bytes.
            var nul = nameBytes.IndexOf((byte)0);
            if (nul >= 0)
            {
                nameBytes = nameBytes[..nul];
            }
            var name = System.Text.Encoding.UTF8.GetString(nameBytes).Trim();
            // Only empty slots past numActiveCars stay null. An active slot with an empty name
            // still gets a Participant with Name "".
            if (name.Length == 0 && i >= numActiveCars)
            {
                continue;   // empty slot, leave null
            }

            participants[i] = new Participant(
                TeamId: ReadId(car, teamIdOffset, wideIds),
                DriverId: ReadId(car, driverIdOffset, wideIds),
                Name: name,
                IsAiControlled: car[0] == 1);
        }
        return true;
    }

    // F1 2026 widens both identity ids to uint16; 2023-2025 keep uint8.
    private static int ReadId(ReadOnlySpan<byte> car, int offset, bool wide) =>
        wide ? BinaryPrimitives.ReadUInt16LittleEndian(car[offset..]) : car[offset];

    /// <summary>
    /// Parses the requested car's best lap/sectors and completed lap count from a Session
    /// History (id 11) packet. Best lap uses whatever the game itself recorded as best —
    /// invalid laps included, no client-side recomputation. Returns false (undecodable)
    /// rather than emitting zeros for a truncated packet.
    /// </summary>
    public static bool TryReadSessionHistory(
        ReadOnlySpan<byte> data,
        in Header header,
        out SessionHistorySummary summary)
    {
        summary = default;
        // 1436 = 29 header + 7 meta + 100 * 14 lap entries. The fixed 100-lap slice below can
        // therefore never run past the datagram, whatever numLaps says.
        if (header.PacketId != PacketIdSessionHistory || data.Length < SessionHistoryMinSize)
        {
            return false;
        }

        var body = data[HeaderSize..];
        var carIndex = body[0];
        // A best-lap number of 0 or above 100 makes ReadHistoryLapTime return 0, so the best time
        // then reads as "none recorded".
        var bestLapNum = body[3];              // 1-based, 0 when no lap is recorded
        var bestS1Lap = body[4];
        var bestS2Lap = body[5];
        var bestS3Lap = body[6];
        var laps = body.Slice(SessionHistoryMetaSize, MaxLapsInHistory * LapHistoryStride);
        var bestTime = ReadHistoryLapTime(laps, bestLapNum);
        var bestS1 = ReadHistorySector(laps, bestS1Lap, sector: 1);
        var bestS2 = ReadHistorySector(laps, bestS2Lap, sector: 2);
        var bestS3 = ReadHistorySector(laps, bestS3Lap, sector: 3);

        // Completed laps: the highest recorded lap that has a lap time.
        var completed = 0;
        // numLaps is capped at 100 to match the slice. The result is the highest lap with a
        // nonzero time, not a count, so a gap in the history does not lower it.
        for (var lap = 1; lap <= System.Math.Min((int)body[1], MaxLapsInHistory); lap++)
        {
            if (ReadHistoryLapTime(laps, lap) > 0)
            {
                completed = lap;
            }
        }

        summary = new SessionHistorySummary(carIndex, completed, bestTime, bestS1, bestS2, bestS3);
        return true;
    }

    private static int ReadHistoryLapTime(ReadOnlySpan<byte> laps, int lapNum1Based)
    {
        // Lap numbers are 1-based. Lap n starts at (n - 1) * 14, so lap 100 starts at 1386 and
        // ends at 1400.
        if (lapNum1Based < 1 || lapNum1Based > MaxLapsInHistory)
        {
            return 0;
        }
        var lap = laps.Slice((lapNum1Based - 1) * LapHistoryStride, LapHistoryStride);
        return (int)BinaryPrimitives.ReadUInt32LittleEndian(lap);
    }

    private static int ReadHistorySector(ReadOnlySpan<byte> laps, int lapNum1Based, int sector)
    {
        if (lapNum1Based < 1 || lapNum1Based > MaxLapsInHistory)
        {
            return 0;
        }
        var lap = laps.Slice((lapNum1Based - 1) * LapHistoryStride, LapHistoryStride);
        // A lap entry holds the uint32 lap time at 0-3, then three pairs of uint16 ms plus a uint8
        // minutes byte. The pairs start at 4, 7 and 10, and the validity byte is at 13.
        var sectorOffset = sector switch
        {
            1 => 4,     // after the uint32 lap time
            2 => 7,
            3 => 10,
            _ => -1,
        };
        if (sectorOffset < 0)
        {
            return 0;
        }
        // Same ms-plus-minutes rule as ReadSectorMs. A sector number other than 1-3 yields 0.
        return BinaryPrimitives.ReadUInt16LittleEndian(lap[sectorOffset..]) +
            lap[sectorOffset + 2] * 60000;
    }

    /// <summary>
    /// Reads every fixed Final Classification (id 8) entry in packet order. The caller selects the
    /// player entry. Returns false for malformed packets.
    /// </summary>
    public static bool TryReadFinalClassification(
        ReadOnlySpan<byte> data,
        in Header header,
        out int numCars,
        out FinalClassificationEntry[] entries)
    {
        numCars = 0;
        entries = Array.Empty<FinalClassificationEntry>();

        var maxCars = MaxCars(header.PacketFormat);
        // F1 2023 and 2024 entries lack the result reason byte after the result status, so they
        // are one byte shorter and the best lap time comes one byte earlier.
        var stride = header.PacketFormat >= 2025 ? FinalClassificationStride : FinalClassificationStride - 1;
        var bestLapOffset = header.PacketFormat >= 2025 ? 7 : 6;
        var requiredSize = HeaderSize + FinalClassificationLeading + stride * maxCars;
        if (header.PacketId != PacketIdFinalClassification || data.Length < requiredSize)
        {
            return false;
        }

        // numCars is capped for the caller, but all MaxCars entries are still read. Slots past
        // numCars come back as whatever bytes the packet holds.
        numCars = data[HeaderSize];
        if (numCars > maxCars)
        {
            numCars = maxCars;
        }

        entries = new FinalClassificationEntry[maxCars];
        for (var i = 0; i < maxCars; i++)
        {
            if (!TrySliceAt(data, header, stride, FinalClassificationLeading, i, out var car))
            {
                return false;
            }

            entries[i] = new FinalClassificationEntry(
                Position: car[0],
                NumLaps: car[1],
                ResultStatus: car[5],
                BestLapTimeMs: (int)BinaryPrimitives.ReadUInt32LittleEndian(car[bestLapOffset..]));
        }
        return true;
    }

    /// <summary>
    /// Reads the player car's status fields from a Car Status (id 7) packet. Entries shorter
    /// than <see cref="StatusMinStride"/> bytes are rejected.
    /// </summary>
    public static bool TryReadCarStatus(
        ReadOnlySpan<byte> data,
        in Header header,
        out CarStatus status)
    {
        status = default;
        if (!TryGetCarStride(data, header, 0, 0, out var stride, out var car))
        {
            return false;
        }
        // Reads go up to car[26] (visual compound), so the entry must be at least 27 bytes.
        if (stride < StatusMinStride)
        {
            return false;
        }

        status = new CarStatus(
            FuelInTank: BitConverter.ToSingle(car[StatusFuelInTank..]),
            FuelCapacity: BitConverter.ToSingle(car[StatusFuelCapacity..]),
            MaxRpm: BinaryPrimitives.ReadUInt16LittleEndian(car[StatusMaxRpm..]),
            ActualTyreCompound: car[StatusActualTyreCompound],
            VisualTyreCompound: car[StatusVisualTyreCompound],
            FrontBrakeBias: car[StatusFrontBrakeBias],
            PitLimiterOn: car[StatusPitLimiter] == 1,
            TractionControl: car[0],
            AntiLockBrakes: car[1],
            FuelMix: car[2],
            DrsAllowed: car[22] == 1);
        return true;
    }

    private static bool TryGetCarRecord(
        ReadOnlySpan<byte> data,
        in Header header,
        int stride,
        int trailing,
        int leading,
        out ReadOnlySpan<byte> car)
    {
        car = default;
        var maxCars = MaxCars(header.PacketFormat);
        // This record has a fixed stride, so the whole per-car array must be present. For F1 2026
        // Car Telemetry 2 that is 29 + 10 * 24 = 269 bytes at minimum.
        var requiredSize = HeaderSize + leading + stride * maxCars + trailing;
        if (data.Length < requiredSize)
        {
            return false;
        }
        return TrySliceAt(data, header, stride, leading, header.PlayerCarIndex, out car);
    }

    private static bool TryGetCarStride(
        ReadOnlySpan<byte> data,
        in Header header,
        int trailing,
        int leading,
        out int stride,
        out ReadOnlySpan<byte> car)
    {
        stride = 0;
        car = default;
        var maxCars = MaxCars(header.PacketFormat);
        var remaining = data.Length - HeaderSize - leading - trailing;
        // The per-car stride is worked out from the datagram length, not from a table per game
        // year. For example, a 2025 Car Telemetry datagram of 1352 bytes leaves 1352 - 29 - 0 - 3
        // = 1320 bytes, and 1320 / 22 gives a stride of 60. A remainder, or nothing left after the
        // header, means the layout is unknown, so the packet is rejected.
        if (remaining <= 0 || remaining % maxCars != 0)
        {
            return false;   // unknown/mixed format: trust nothing rather than guess offsets
        }

        stride = remaining / maxCars;
        // The player slice is taken here, so every caller that returns true has already checked
        // PlayerCarIndex against MaxCars.
        return TrySliceAt(data, header, stride, leading, header.PlayerCarIndex, out car);
    }

    /// <summary>Slices car <paramref name="index"/> from a packet, returning false if out of range.</summary>
    private static bool TrySliceAt(
        ReadOnlySpan<byte> data,
        in Header header,
        int stride,
        int leading,
        int index,
        out ReadOnlySpan<byte> car)
    {
        car = default;
        // Any index at or past MaxCars is rejected. This applies to the player index too, so a
        // header whose PlayerCarIndex falls outside the array makes every player read fail.
        if (index < 0 || index >= MaxCars(header.PacketFormat))
        {
            return false;
        }

        var offset = HeaderSize + leading + index * stride;
        // Never slice past the datagram. A returned span is always exactly stride bytes long.
        if (offset + stride > data.Length)
        {
            return false;
        }

        car = data.Slice(offset, stride);
        return true;
    }

    /// <summary>Fields common to every packet this agent reads.</summary>
    public readonly record struct Header(
        int PacketFormat,
        int GameYear,
        int PacketId,
        ulong SessionUid,
        float SessionTime,
        int PlayerCarIndex);

    /// <summary>One Car Telemetry (id 6) sample for the player car.</summary>
    public readonly record struct CarTelemetry(
        int SpeedKmh,
        float Throttle,
        float Steer,
        float Brake,
        int ClutchPercent,
        int Gear,
        int EngineRpm,
        bool DrsOpen,
        bool HasWheelTemps,
        float[] BrakeTempC,       // RL, RR, FL, FR; zero unless HasWheelTemps
        float[] TyreSurfaceC,     // RL, RR, FL, FR; zero unless HasWheelTemps
        float[] TyreInnerC,       // RL, RR, FL, FR; zero unless HasWheelTemps
        float[] TyrePressureBar); // RL, RR, FL, FR; zero unless HasWheelTemps

    /// <summary>Timing for the player car from the Lap Data (id 2) packet.</summary>
    public readonly record struct LapData(
        uint LastLapTimeMs,
        uint CurrentLapTimeMs,
        int Sector1TimeMs,
        int Sector2TimeMs,
        float LapDistanceMetres,
        float TotalDistanceMetres,
        int CarPosition,
        int CurrentLapNumber,
        int PitStatus,
        int SectorIndex,
        bool CurrentLapInvalid,
        int DriverStatus,
        int ResultStatus);

    /// <summary>Lap-state subset of one car's Lap Data entry.</summary>
    public readonly record struct LapFieldEntry(
        int CarPosition,
        int CurrentLapNumber,
        int LastLapTimeMs,
        int CurrentLapTimeMs,
        float LapDistanceMetres,
        bool CurrentLapInvalid,
        int ResultStatus);

    /// <summary>Session-level fields from the Session (id 1) packet that this agent exposes.</summary>
    public readonly record struct SessionInfo(
        int TrackId,                 // -1 unknown, else official F1 track id
        int SessionType,
        int TotalLaps,
        int TrackLengthMetres,
        int SessionTimeLeftSeconds,  // countdown
        int AirTemperature,          // degrees C
        int TrackTemperature,        // degrees C
        bool GamePaused,
        bool Spectating,             // isSpectating == 1
        int SafetyCarStatus,         // not read from the packet; always 0
        int Formula);

    /// <summary>One car's name and team from the Participants (id 4) packet.</summary>
    public readonly record struct Participant(
        int TeamId,
        int DriverId,
        string Name,
        bool IsAiControlled);

    /// <summary>Best lap/sectors for one car, derived wholly from Session History (id 11).
    /// Sector bests are read independently of the best lap's own sector times.</summary>
    public readonly record struct SessionHistorySummary(
        int CarIndex,        // echoed carIdx
        int CompletedLaps,   // highest lap number with a recorded lap time
        int BestLapTimeMs,   // 0 = no lap recorded yet
        int BestSector1Ms,   // 0 = not recorded
        int BestSector2Ms,   // 0 = not recorded
        int BestSector3Ms);  // 0 = not recorded

    /// <summary>One car's result from Final Classification at session end.</summary>
    public readonly record struct FinalClassificationEntry(
        int Position,
        int NumLaps,
        int ResultStatus,
        int BestLapTimeMs);

    /// <summary>Car Status (id 7) fields for the player car.</summary>
    public readonly record struct CarStatus(
        float FuelInTank,
        float FuelCapacity,
        int MaxRpm,
        int ActualTyreCompound,
        int VisualTyreCompound,
        int FrontBrakeBias,      // 0..100 percent toward the front axle
        bool PitLimiterOn,
        int TractionControl,
        int AntiLockBrakes,
        int FuelMix,
        bool DrsAllowed);
}
