/*
 * Validates and parses a fixed-size, little-endian binary PISTA packet into a PistaPacket.
 * TryDecode first checks the header fields: magic value, protocol version and declared size. It
 * then runs finiteness, flag and range checks over the raw bytes, and only after that builds the
 * packet through the small I32, F32, F64, Doubles and Text readers. A failed check, an
 * unterminated text field or invalid UTF-8 makes TryDecode return false with packet null instead
 * of throwing.
 */
using System.Buffers.Binary;
using System.Text;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

public static class PistaPacketDecoder
{
    /// <summary>
    /// This encoding writes no byte-order mark and throws DecoderFallbackException on invalid bytes
    /// instead of substituting replacement characters, so a malformed name rejects the whole
    /// packet.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// These are offsets of single double fields that lie outside the two contiguous double ranges
    /// checked in TryDecode; each must hold a finite value for the packet to be accepted.
    /// </summary>
    private static readonly int[] ScatteredDoubleOffsets = { 936, 952, 960, 976, 984, 992, 1000, 1008, 1024, 1032, 1040, 1048, 1056, 1064, 1072, 1080, 1088 };
    /// <summary>
    /// These are offsets of int fields used as flags; each must be exactly 0 or 1, so the == 1
    /// conversions below never see any other value.
    /// </summary>
    private static readonly int[] BooleanOffsets = { 96, 100, 156, 1016, 1100 };

    /// <summary>
    /// Returns true only when every check passes; packet is set to null on entry, so every early
    /// false leaves it null.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> bytes, out PistaPacket? packet)
    {
        packet = null;
        // The length check comes first so that every later fixed-offset read stays inside the
        // span; a declared size at offset 8 that differs from ByteCount is rejected even when the
        // span is long enough.
        if (bytes.Length < PistaPacket.ByteCount || I32(bytes, 0) != PistaPacket.Magic || I32(bytes, 4) != PistaPacket.ProtocolVersion || I32(bytes, 8) != PistaPacket.ByteCount)
            return false;
        var status = I32(bytes, 12);
        var utcTicks = BinaryPrimitives.ReadInt64LittleEndian(bytes[32..]);
        // Ticks must be positive and no greater than DateTime.MaxValue.Ticks, so the DateTime
        // constructor below cannot throw.
        if (status is < 0 or > 2 || utcTicks <= 0 || utcTicks > DateTime.MaxValue.Ticks)
            return false;
        // Checks the 13 consecutive floats at offsets 40 through 88.
        for (var offset = 40; offset <= 88; offset += 4)
            if (!float.IsFinite(F32(bytes, offset)))
                return false;
        if (!float.IsFinite(F32(bytes, 20)) || !float.IsFinite(F32(bytes, 116)))
            return false;
        foreach (var offset in ScatteredDoubleOffsets)
            if (!double.IsFinite(F64(bytes, offset)))
                return false;
        // Covers the 24 consecutive doubles from 1104 through 1288: the brake bias, the five
        // three-value vectors and both four-value tyre arrays read below.
        for (var offset = 1104; offset <= 1288; offset += 8)
            if (!double.IsFinite(F64(bytes, offset)))
                return false;
        // Covers the 8 doubles from 1312 through 1368, which are the suspension and wheel-speed
        // arrays; the wheel material ints at 1296 to 1308 sit between the two ranges and are not
        // checked.
        for (var offset = 1312; offset <= 1368; offset += 8)
            if (!double.IsFinite(F64(bytes, offset)))
                return false;
        foreach (var offset in BooleanOffsets)
        {
            var value = I32(bytes, offset);
            if (value is not 0 and not 1)
                return false;
        }
        // The range checks run after the finiteness checks because NaN fails every comparison and
        // would otherwise pass them.
        if (F32(bytes, 20) < 0 || I32(bytes, 28) < 0 || I32(bytes, 152) < 0)
            return false;
        var throttle = F32(bytes, 40);
        if (throttle < 0 || throttle > 1)
            return false;
        var brake = F32(bytes, 44);
        if (brake < 0 || brake > 1)
            return false;
        var clutch = F32(bytes, 48);
        if (clutch < 0 || clutch > 1)
            return false;
        var steering = F32(bytes, 52);
        // Steering is signed, so its range is -1 to 1, while the pedals are 0 to 1.
        if (steering < -1 || steering > 1)
            return false;
        // Only Text can throw here; its unterminated-field error and strict UTF-8 failures both
        // surface as DecoderFallbackException, so one catch handles both.
        try
        {
            packet = new PistaPacket
            {
                Status = status,
                Sequence = I32(bytes, 16),
                PublishedUtc = new DateTime(utcTicks, DateTimeKind.Utc),
                SpeedKmh = F32(bytes, 20),
                NativeGear = I32(bytes, 24),
                Rpm = I32(bytes, 28),
                Throttle = F32(bytes, 40),
                Brake = F32(bytes, 44),
                Clutch = F32(bytes, 48),
                SteeringFraction = F32(bytes, 52),
                SteeringDegrees = F32(bytes, 56),
                WorldX = F32(bytes, 60),
                WorldY = F32(bytes, 64),
                WorldZ = F32(bytes, 68),
                NormalizedPosition = F32(bytes, 72),
                FuelLiters = F32(bytes, 80),
                FuelCapacityLiters = F32(bytes, 84),
                MaxRpm = I32(bytes, 92),
                InGarage = I32(bytes, 96) == 1,
                InPitlane = I32(bytes, 100) == 1,
                NativeFlag = I32(bytes, 108),
                SessionSecondsRemaining = F32(bytes, 116),
                SessionLapsRemaining = I32(bytes, 120),
                CurrentLapMs = I32(bytes, 124),
                LastLapMs = I32(bytes, 128),
                BestLapMs = I32(bytes, 132),
                CurrentSector = I32(bytes, 136),
                CurrentSectorMs = new[] { I32(bytes, 140), I32(bytes, 144), I32(bytes, 148) },
                CompletedLaps = I32(bytes, 152),
                CurrentLapValid = I32(bytes, 156) == 1,
                Position = I32(bytes, 160),
                VehicleName = Text(bytes, 168),
                TrackName = Text(bytes, 424),
                TrackConfiguration = Text(bytes, 680),
                TrackLengthMeters = F64(bytes, 936),
                SessionTotalLaps = I32(bytes, 944),
                SessionTotalSeconds = F64(bytes, 952),
                NativeSessionType = I32(bytes, 968),
                TrackTemperatureC = F64(bytes, 976),
                ReportedAirTemperatureC = F64(bytes, 984),
                WetnessFraction = F64(bytes, 992),
                LastLapValid = I32(bytes, 1016) == 1,
                LastLapSeconds = F64(bytes, 1024),
                LastSectorSeconds = Doubles(bytes, 1072, 3),
                MaxGears = I32(bytes, 1096),
                EngineOn = I32(bytes, 1100) == 1,
                RearBrakeBiasFraction = F64(bytes, 1104),
                WorldVelocityMps = Doubles(bytes, 1112, 3),
                LocalVelocityMps = Doubles(bytes, 1136, 3),
                LocalAccelerationMps2 = Doubles(bytes, 1160, 3),
                LocalRollPitchYawRadians = Doubles(bytes, 1184, 3),
                WorldRollPitchYawRadians = Doubles(bytes, 1208, 3),
                TyreTemperatureC = Doubles(bytes, 1232, 4),
                TyreRemainingFraction = Doubles(bytes, 1264, 4),
                WheelContactMaterial = new[] { I32(bytes, 1296), I32(bytes, 1300), I32(bytes, 1304), I32(bytes, 1308) },
                SuspensionCompressionFraction = Doubles(bytes, 1312, 4),
                WheelLinearSpeedMps = Doubles(bytes, 1344, 4)
            };
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }

    /// <summary>
    /// Each reader slices from offset to the end and reads the leading bytes in little-endian
    /// order, whatever the host byte order.
    /// </summary>
    private static int I32(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes[offset..]);
    private static float F32(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadSingleLittleEndian(bytes[offset..]);
    private static double F64(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadDoubleLittleEndian(bytes[offset..]);
    /// <summary>
    /// Reads count consecutive doubles; offset 1112 with count 3 reads the values at 1112, 1120 and
    /// 1128.
    /// </summary>
    private static double[] Doubles(ReadOnlySpan<byte> bytes, int offset, int count)
    {
        var values = new double[count];
        for (var i = 0; i < count; i++) values[i] = F64(bytes, offset + (i * 8));
        return values;
    }
    /// <summary>
    /// Text fields are fixed 256-byte slots at 168, 424 and 680, one after another, each holding a
    /// NUL-terminated string; bytes after the first NUL are ignored, and a slot with no NUL is
    /// rejected.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> bytes, int offset)
    {
        var field = bytes.Slice(offset, 256);
        var end = field.IndexOf((byte)0);
        if (end < 0) throw new DecoderFallbackException("Unterminated PISTA text field.");
        return StrictUtf8.GetString(field[..end]);
    }
}
