/*
 * Decides whether lap artifact headers, channel metadata and session captures match one fixed
 * capture contract, and checks sample streams against it. IsSupportedCapture is the base check,
 * and IsSupportedHeader, MatchesStoredCapture and MatchesCapture build on it. The Channels table
 * drives channel ids, metadata comparison, observation masks and the groups used while reading.
 * ValidateSamples checks in-memory rows, while ReadValidator checks a read in order: Header first,
 * then Sample for each sample, then Complete, carrying the clock and spline position between
 * Sample calls.
 */
using System.Text.Json;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;
namespace SeldeVel.Shared.Artifacts;

public static class PistaSocialLapContract
{
    /// <summary>
    /// Exact set of fingerprint keys a capture must carry; IsSupportedCapture also requires exactly
    /// this many entries, so an extra key fails the capture.
    /// </summary>
    private static readonly string[] RequiredFingerprints =
    [
        "resources.assets", "globalgamemanagers", "globalgamemanagers.assets",
        "Managed/Assembly-CSharp.dll", "Managed/Unity.Splines.dll", "Managed/VehiclePhysics.dll"
    ];
    /// <summary>
    /// Bit mask that every row's PublishedChannels must fully contain in ValidateSamples; it is
    /// compared as a raw long, not through LapChannelMask.
    /// </summary>
    private const long RequiredSampleChannels = 0x0006_0000_0000_0000L;
    public static bool IsSupportedCapture(string profile, string schema,
        IReadOnlyDictionary<string, string> fingerprints, IReadOnlyDictionary<string, string> versions) =>
        (profile switch
        {
            "pista-0.9.0.0-steam-26407113-assets-v1" => ("0.9.0.0", "26407113"),
            "pista-0.9.0.5-steam-26592096-assets-v1" => ("0.9.0.5", "26592096"),
            _ => default
        }) is var expected && expected.Item1 is not null &&
        schema == CaptureSchema && fingerprints?.Count == RequiredFingerprints.Length &&
        RequiredFingerprints.All(key => fingerprints.TryGetValue(key, out var value) && value is
            { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) &&
        versions is { Count: 2 } && versions.GetValueOrDefault("pistaGameVersion") == expected.Item1 &&
        versions.GetValueOrDefault("pistaSteamBuild") == expected.Item2;
    /// <summary>
    /// The header must be a social lap timed in lap_time_ms, name at least one non-empty source
    /// epoch, repeat its capture profile in Coverage, and store the schema as a JSON string before
    /// the capture check runs. The spline length field is optional, but when present it must be a
    /// finite positive JSON number; a string such as "100" fails.
    /// </summary>
    public static bool IsSupportedHeader(LapArtifactHeaderDto header) =>
        header is { SourceSimulator: "pista_motorsport",
            Purpose: "social-lap",
            Coverage.TimeBase: "lap_time_ms" } &&
        header.Coverage.SourceEpochIds is { Count: > 0 } epochs &&
            header.Coverage.CaptureProfile == header.CaptureProfile &&
            epochs.All(id => id != Guid.Empty) &&
        header.AdditionalFields is { } fields &&
        fields.TryGetValue(CaptureSchemaField, out var schemaValue) &&
        schemaValue.ValueKind == JsonValueKind.String &&
        IsSupportedCapture(header.CaptureProfile,
            schemaValue.GetString()!, header.ContentFingerprints, header.SoftwareVersions) &&
        (!fields.TryGetValue(SplineLengthField, out var length) || length.ValueKind == JsonValueKind.Number &&
            length.TryGetDouble(out var value) && double.IsFinite(value) && value > 0);
    /// <summary>
    /// Pairs the published channel metadata with the mask bits a row must publish and the accessor
    /// that reads its value.
    /// </summary>
    internal sealed record Channel(LapArtifactChannelDto Metadata, LapChannelMask Required,
        Func<LapParquetRow, double> Read)
    {
        /// <summary>
        /// Gives NaN unless the row publishes every bit in Required, so channels sharing a mask,
        /// such as worldX and worldZ, are observed or missing together; a null PublishedChannels
        /// also gives NaN.
        /// </summary>
        internal double ObservedValue(LapParquetRow row) => row.PublishedChannels is { } value &&
            (value & (long)Required) == (long)Required ? Read(row) : double.NaN;
    }
    public const string CaptureSchema =
        "pista-shm-v2.2-local-reference-v1";
    public const string CaptureSchemaField = "pistaCaptureSchema";
    public const string SplineLengthField = "pistaLapSplineLengthMeters";
    public const string SplineChannelSchema = "pista-spline-v1";
    public const string SessionSetupOnlyGap = "setup_not_associated_to_lap";
    /// <summary>
    /// Metadata defaults to the scalar-v1 schema and the pista.shm.v2 source; MatchesChannel
    /// compares every one of these fields, so changing a default changes which stored headers are
    /// accepted.
    /// </summary>
    private static Channel Make(string id, string primitive, string unit, LapChannelMask required,
        Func<LapParquetRow, double> read, string semantics,
        string schema = "scalar-v1", string source = "pista.shm.v2") =>
        new(new LapArtifactChannelDto
        {
            Id = id,
            PrimitiveType = primitive,
            Unit = unit,
            Source = source,
            Schema = schema,
            Semantics = semantics,
            AbsenceMeaning = "not observed in this sample"
        }, required, read);
    /// <summary>
    /// List order sets the order of ChannelIds. distanceMeters is the only entry that overrides the
    /// schema and source, and brakeBiasRear needs two mask bits.
    /// </summary>
    internal static readonly IReadOnlyList<Channel> Channels =
    [
        Make("lapTimeMs", "int64", "ms", LapChannelMask.LapTime, r => r.CurrentLapTimeMs,
            "native elapsed lap clock"),
        Make("speed", "float64", "km/h", LapChannelMask.Speed, r => r.SpeedKmh, "vehicle speed"),
        Make("throttle", "float64", "ratio", LapChannelMask.Throttle, r => r.Throttle,
            "throttle pedal 0..1"),
        Make("brake", "float64", "ratio", LapChannelMask.Brake, r => r.Brake, "brake pedal 0..1"),
        Make("clutch", "float64", "ratio", LapChannelMask.Clutch, r => r.Clutch,
            "clutch pedal 0..1"),
        Make("steering", "float64", "degrees", LapChannelMask.Steering, r => r.SteeringAngle,
            "steering angle"),
        Make("rpm", "float64", "rpm", LapChannelMask.Rpm, r => r.Rpm, "engine speed"),
        Make("gear", "int64", "gear", LapChannelMask.Gear, r => r.Gear,
            "selected gear, -1 reverse, 0 neutral"),
        Make("distanceNorm", "float64", "ratio", LapChannelMask.NormalizedPosition,
            r => r.DistanceNorm, "normalized spline position at the native origin"),
        Make("distanceMeters", "float64", "m", LapChannelMask.LapSplineDistance, r => r.DistanceMeters,
            "signed lap-spline meters from the native finish reference on the published nominal scale",
            SplineChannelSchema, "seldevel.pista.local-reference"),
        Make("worldX", "float64", "m", LapChannelMask.WorldPositionXZ, r => r.WorldX, "world position X"),
        Make("worldZ", "float64", "m", LapChannelMask.WorldPositionXZ, r => r.WorldZ, "world position Z"),
        Make("fuel", "float64", "L", LapChannelMask.Fuel, r => r.FuelLiters,
            "fuel remaining in liters"),
        Make("brakeBiasRear", "float64", "ratio",
            LapChannelMask.BrakeBias | LapChannelMask.BrakeBiasRear, r => r.BrakeBias,
            "rear brake bias fraction 0..1"),
        Make("tyreRemainingFL", "float64", "ratio", LapChannelMask.TyreWear, r => r.TyreWearFL,
            "front-left tyre life remaining 0..1"),
        Make("tyreRemainingFR", "float64", "ratio", LapChannelMask.TyreWear, r => r.TyreWearFR,
            "front-right tyre life remaining 0..1"),
        Make("tyreRemainingRL", "float64", "ratio", LapChannelMask.TyreWear, r => r.TyreWearRL,
            "rear-left tyre life remaining 0..1"),
        Make("tyreRemainingRR", "float64", "ratio", LapChannelMask.TyreWear, r => r.TyreWearRR,
            "rear-right tyre life remaining 0..1")
    ];
    /// <summary>
    /// Initialized after Channels because static initializers run in textual order; placing it
    /// above Channels would read a null list.
    /// </summary>
    public static IReadOnlyList<string> ChannelIds { get; } = Channels.Select(channel =>
        channel.Metadata.Id).ToArray();
    /// <summary>
    /// Groups channels by identical Required mask in order of first appearance: worldX with worldZ,
    /// the four tyre channels together, every other channel alone. ReadValidator.Sample credits a
    /// group's mask only when all of its members have numbers.
    /// </summary>
    private static readonly Channel[][] ObservationGroups = Channels.GroupBy(
        channel => channel.Required).Select(group => group.ToArray()).ToArray();
    /// <summary>
    /// Unknown ids return false; a known id needs all of its mask bits present, so brakeBiasRear
    /// needs both BrakeBias and BrakeBiasRear.
    /// </summary>
    public static bool HasObservation(string id, LapChannelMask observations) =>
        Channels.FirstOrDefault(value => value.Metadata.Id == id) is { } channel &&
        (observations & channel.Required) == channel.Required;
    public static bool TryGetChannel(string id, out LapArtifactChannelDto metadata)
    {
        var channel = Channels.FirstOrDefault(channel => channel.Metadata.Id == id);
        // On a miss, metadata is left null even though its type is non-nullable; callers must
        // check the return value first.
        metadata = channel?.Metadata!;
        return channel is not null;
    }
    /// <summary>
    /// Field-by-field equality with the contract entry that has the same id; an unknown id fails.
    /// </summary>
    public static bool MatchesChannel(LapArtifactChannelDto channel) =>
        TryGetChannel(channel.Id, out var expected) && channel.PrimitiveType == expected.PrimitiveType &&
        channel.Unit == expected.Unit && channel.Source == expected.Source &&
        channel.Schema == expected.Schema && channel.Semantics == expected.Semantics &&
        channel.AbsenceMeaning == expected.AbsenceMeaning;
    /// <summary>
    /// Both sides must pass their own contract checks, share a profile, and hold equal fingerprint
    /// and version maps, shown by equal counts plus every header pair found in the capture. Spline
    /// lengths are compared, by exact double equality, only when both sides have one.
    /// headerLength.GetDouble is reached only after IsSupportedHeader has confirmed that the field
    /// is a number.
    /// </summary>
    public static bool MatchesStoredCapture(LapArtifactHeaderDto header,
        SessionCaptureDto capture) =>
        capture is not null &&
        (capture.LapSplineLengthMeters is not { } capturedLength ||
            double.IsFinite(capturedLength) && capturedLength > 0) && IsSupportedHeader(header) &&
        IsSupportedCapture(capture.CaptureProfile, capture.Schema, capture.ContentFingerprints,
            capture.SoftwareVersions) && header.CaptureProfile == capture.CaptureProfile &&
        (!header.AdditionalFields.TryGetValue(SplineLengthField, out var headerLength) ||
            capture.LapSplineLengthMeters is not { } storedLength || headerLength.GetDouble() == storedLength) &&
        header.ContentFingerprints.Count == capture.ContentFingerprints.Count &&
        header.ContentFingerprints.All(pair => capture.ContentFingerprints.TryGetValue(pair.Key, out var value) && value == pair.Value) &&
        header.SoftwareVersions.Count == capture.SoftwareVersions.Count &&
        header.SoftwareVersions.All(pair => capture.SoftwareVersions.TryGetValue(pair.Key, out var value) && value == pair.Value);
    /// <summary>
    /// Unlike the header comparison, maps are checked only from left into right without a count
    /// check; because IsSupportedCapture pins both sides to the same key sets, this one-way check
    /// still amounts to equality.
    /// </summary>
    public static bool MatchesCapture(SessionCaptureDto left, SessionCaptureDto right) =>
        (left.LapSplineLengthMeters is not { } leftLength || double.IsFinite(leftLength) && leftLength > 0) &&
        (right.LapSplineLengthMeters is not { } rightLength || double.IsFinite(rightLength) && rightLength > 0) &&
        IsSupportedCapture(left.CaptureProfile, left.Schema, left.ContentFingerprints,
            left.SoftwareVersions) &&
        IsSupportedCapture(right.CaptureProfile, right.Schema, right.ContentFingerprints,
            right.SoftwareVersions) &&
        left.CaptureProfile == right.CaptureProfile &&
        (left.LapSplineLengthMeters is not { } leftStored || right.LapSplineLengthMeters is not { } rightStored ||
            leftStored == rightStored) &&
        left.ContentFingerprints.All(pair => right.ContentFingerprints.TryGetValue(pair.Key,
            out var value) && value == pair.Value) &&
        left.SoftwareVersions.All(pair => right.SoftwareVersions.TryGetValue(pair.Key, out var value) &&
            value == pair.Value);
    /// <summary>
    /// Throws on the first row that lacks a RequiredSampleChannels bit, publishes a bit no channel
    /// declares, has a non-finite spline distance, or moves the clock or distance backwards or
    /// outside 0..lapTimeMs. Equal consecutive values pass, so both axes only need to be
    /// non-decreasing. Example with lapTimeMs 90000: clocks 0, 500, 500 pass, but 91000 throws. An
    /// empty list passes.
    /// </summary>
    internal static void ValidateSamples(IReadOnlyList<LapParquetRow> rows, int lapTimeMs)
    {
        // Union of every channel's mask; any published bit outside it is rejected below.
        var supported = Channels.Aggregate(LapChannelMask.None, (mask, channel) => mask | channel.Required);
        // These starting values let the first row take any finite distance, including a negative
        // one, and any clock from 0 to lapTimeMs.
        int clock = -1;
        float distance = float.NegativeInfinity;
        foreach (var row in rows)
        {
            if (row.PublishedChannels is not { } published ||
                (published & RequiredSampleChannels) != RequiredSampleChannels ||
                (published & ~(long)supported) != 0 || !float.IsFinite(row.DistanceMeters) ||
                row.CurrentLapTimeMs < 0 || row.CurrentLapTimeMs < clock ||
                row.CurrentLapTimeMs > lapTimeMs || row.DistanceMeters < distance)
                throw new InvalidOperationException("PISTA requires known supported sample observations and a monotonic native clock/spline axis.");
            clock = row.CurrentLapTimeMs;
            distance = row.DistanceMeters;
        }
    }
    /// <summary>
    /// Carries the header's declared channels, the lap time and the last accepted clock and
    /// distance across Sample calls. A header from another simulator turns every later call into a
    /// no-op, and an unsupported header makes Sample and Complete skip their checks rather than
    /// throw.
    /// </summary>
    public sealed class ReadValidator
    {
        public bool IsNative { get; private set; }
        public bool Supported { get; private set; } = true;
        /// <summary>
        /// Mask of the observation groups that were fully present in the most recent accepted
        /// sample; null until a sample is accepted.
        /// </summary>
        public long? LastSampleChannels { get; private set; }
        private HashSet<string> _declared = [];
        private Dictionary<string, LapArtifactChannelDto> _metadata = new(StringComparer.Ordinal);
        private int _lapTime, _clock = -1;
        private float _distance = float.NegativeInfinity;
        public void Header(LapArtifactHeaderDto header)
        {
            IsNative = header.SourceSimulator == "pista_motorsport";
            if (!IsNative) return;
            _declared = header.Channels.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
            _metadata = header.Channels.ToDictionary(c => c.Id, StringComparer.Ordinal);
            // Besides the header contract, every declared channel must match its contract entry,
            // lapTimeMs and distanceMeters must be declared, and the summary must hold a positive
            // int lapTimeMs. Duplicate channel ids make ToDictionary throw before Supported is
            // set.
            Supported = IsSupportedHeader(header) && header.Channels.All(MatchesChannel) &&
                _declared.Contains("lapTimeMs") && _declared.Contains("distanceMeters") &&
                header.LapSummary.ValueKind == JsonValueKind.Object &&
                header.LapSummary.TryGetProperty("lapTimeMs", out var lap) &&
                lap.TryGetInt32(out _lapTime) && _lapTime > 0;
        }
        public void Sample(LapArtifactSampleDto sample)
        {
            if (!IsNative || !Supported) return;
            foreach (var value in sample.Values)
            {
                // Null or missing values count as absent and are allowed; any other value must be
                // a number that stays finite as float, and int64 channels must be whole numbers
                // within int range.
                if (value.Value is not { ValueKind: not JsonValueKind.Null } v)
                    continue;
                // The indexer throws KeyNotFoundException for a value whose key the header did not
                // declare.
                var meta = _metadata[value.Key];
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var number) &&
                    double.IsFinite(number) && float.IsFinite((float)number) &&
                    (meta.PrimitiveType != "int64" || (number == Math.Truncate(number) &&
                        number is >= int.MinValue and <= int.MaxValue)))
                    continue;
                throw new InvalidDataException("Invalid PISTA scalar sample.");
            }
            // The clock and distance must be numeric values on declared channels and must not
            // decrease; distance is compared after rounding to float. Example with _lapTime 90000:
            // a clock of 1200.5, one of 90001, or one below the previous clock throws.
            if (sample.TimeBase != "lap_time_ms" || !Number("lapTimeMs", out var clock) ||
                clock != Math.Truncate(clock) || clock < 0 || clock > _lapTime || clock < _clock ||
                !Number("distanceMeters", out var distance) || (float)distance < _distance)
                throw new InvalidDataException("Invalid PISTA sample clock or spline axis.");
            _clock = (int)clock; _distance = (float)distance;
            var masks = LapChannelMask.None;
            foreach (var group in ObservationGroups)
            {
                bool complete = true;
                // A group counts only if every member has a number, so a sample with worldX but no
                // worldZ credits neither.
                foreach (var channel in group) complete &= Number(channel.Metadata.Id, out _);
                if (complete) masks |= group[0].Required;
            }
            LastSampleChannels = (long)masks;

            // True only for a declared channel whose value is a number that stays finite as float;
            // absent or null values return false instead of throwing.
            bool Number(string id, out double number)
            {
                number = 0;
                return _declared.Contains(id) && sample.Values.TryGetValue(id, out var value) &&
                    value is { ValueKind: JsonValueKind.Number } elem && elem.TryGetDouble(out number) &&
                    double.IsFinite(number) && float.IsFinite((float)number);
            }
        }
        /// <summary>
        /// Runs once after all samples. A supported read needs at least one sample record and no
        /// setup snapshot, value or change records, because a session setup cannot be recorded as
        /// this lap's setup.
        /// </summary>
        public void Complete(LapArtifactReadResult read)
        {
            if (!IsNative || !Supported)
                return;
            var samples = read.ObservedRecordCounts.GetValueOrDefault("sample");
            if (samples == 0 || read.ObservedRecordCounts.GetValueOrDefault("setupSnapshot") > 0 ||
                read.ObservedRecordCounts.GetValueOrDefault("setupValue") > 0 ||
                read.ObservedRecordCounts.GetValueOrDefault("setupChange") > 0)
                throw new InvalidDataException("A PISTA social lap must have samples and cannot claim a session setup as a lap setup.");
        }
    }
}
