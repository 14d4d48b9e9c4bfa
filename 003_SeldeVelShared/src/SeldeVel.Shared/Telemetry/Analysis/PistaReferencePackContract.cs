/*
 * Builds and checks native reference lap packs for the "pista_motorsport" simulator. Create
 * deep-copies the caller's capture into the pack source and copies each frame, keeping only the
 * channel values whose bits are published. It then requires IsSupported to pass before returning
 * the pack. IsSupported checks the envelope first, then each frame's tyre array, then sample
 * validation and the finiteness of every observed channel. MatchesLocalSource adds an equality
 * check against a local identity and capture, and HasObservedJsonValues re-checks a pack's raw
 * JSON against its deserialized frames.
 */
using System.IO;
using System.Text.Json;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;
namespace SeldeVel.Shared.Telemetry.Analysis;

public static class PistaReferencePackContract
{
    /// <summary>
    /// IsSupported requires this exact string, so a pack keeping ReferenceLapPack's default "1.0"
    /// is never treated as native.
    /// </summary>
    public const string FormatVersion = "2.0";
    public const string SourceSchema = "pista-reference-source-v1";

    /// <summary>
    /// Either returns a pack that already satisfies IsSupported or throws InvalidDataException, so
    /// callers never receive an unchecked native pack.
    /// </summary>
    public static ReferenceLapPack Create(
        SessionIdentity identity, SessionCaptureDto capture, IReadOnlyList<TelemetryFrameSlim> frames, int lapTimeMs,
        string label, string carDisplay, string trackDisplay)
    {
        var pack = new ReferenceLapPack
        {
            FormatVersion = FormatVersion,
            Label = label,
            CarModel = carDisplay,
            TrackName = trackDisplay,
            LapTimeMs = lapTimeMs,
            // Deep CLONE of the capture — never vouch for a caller's possibly-mutable object by
            // reference.
            Source = new ReferenceLapSource(SourceSchema, "pista_motorsport", identity,
                System.Text.Json.JsonSerializer.Deserialize<SessionCaptureDto>(System.Text.Json.JsonSerializer.Serialize(capture))!),
        };
        // A null frame makes NativeFrame throw, and that exception propagates out of Create
        // uncaught.
        pack.Frames = frames.Select(NativeFrame).ToList();
        // Validation runs on the copied frames, so a published channel holding NaN fails here. So
        // does a TyreWear bit with a null array, because NativeFrame turns that into an empty
        // array.
        if (!IsSupported(pack))
            throw new InvalidDataException("PISTA reference requires its stored source and known native observations.");
        return pack;
    }

    // Drops an absent channel's value.
    private static TelemetryFrameSlim NativeFrame(TelemetryFrameSlim frame)
    {
        // With no mask, every test is false, so each scalar becomes 0 and TyreWear becomes four
        // zeros.
        bool Observed(string id) => frame.PublishedChannels is { } m && PistaSocialLapContract.HasObservation(id, (LapChannelMask)m);
        // The local function above first runs inside the initializer below, so it never reads a
        // null frame.
        if (frame is null)
            throw new InvalidDataException("A native reference sample is missing.");
        return new TelemetryFrameSlim
        {
            PublishedChannels = frame.PublishedChannels,
            CurrentLapTimeMs = Observed("lapTimeMs") ? frame.CurrentLapTimeMs : 0,
            DistanceMeters = Observed("distanceMeters") ? frame.DistanceMeters : 0,
            DistanceNorm = Observed("distanceNorm") ? frame.DistanceNorm : 0,
            SpeedKmh = Observed("speed") ? frame.SpeedKmh : 0,
            Rpm = Observed("rpm") ? frame.Rpm : 0,
            Gear = Observed("gear") ? frame.Gear : 0,
            Throttle = Observed("throttle") ? frame.Throttle : 0,
            Brake = Observed("brake") ? frame.Brake : 0,
            Clutch = Observed("clutch") ? frame.Clutch : 0,
            SteeringAngle = Observed("steering") ? frame.SteeringAngle : 0,
            WorldX = Observed("worldX") ? frame.WorldX : 0,
            WorldZ = Observed("worldZ") ? frame.WorldZ : 0,
            FuelLiters = Observed("fuel") ? frame.FuelLiters : 0,
            BrakeBias = Observed("brakeBiasRear") ? frame.BrakeBias : 0,
            TyreWear = Observed("tyreRemainingFL") ? frame.TyreWear?.ToArray() ?? Array.Empty<float>() : new float[4],
        };
    }

    public static bool IsSupported(ReferenceLapPack pack)
    {
        // Each clause short-circuits, so later clauses can dereference Source, Identity and
        // Capture without null checks.
        if (pack is null || pack.FormatVersion != FormatVersion || pack.LapTimeMs <= 0
            || pack.Frames is not { Count: > 0 }
            || pack.Source is not { Schema: SourceSchema, SimulatorId: var simulator }
            || simulator != "pista_motorsport"
            || pack.Source.Identity is not { } identity || !identity.IsComplete
            || pack.Source.Capture is not { } capture || !IsSupportedCapture(capture))
            return false;
        // Only InvalidOperationException, ArgumentException and NullReferenceException from the
        // row conversion and validation become false; any other exception propagates.
        try
        {
            // A missing sample, or a retained empty array under the TyreWear bit, must not become
            // the native shape for an old or tampered pack.
            if (pack.Frames.Any(frame => frame is null
                || frame.PublishedChannels is { } channels && ((LapChannelMask)channels & LapChannelMask.TyreWear) != 0
                && frame.TyreWear is not { Length: 4 }))
                return false;
            // Rows are built only after the null-frame check above, so FromFrame never receives
            // null.
            var rows = pack.Frames.Select(LapParquetRow.FromFrame).ToArray();
            PistaSocialLapContract.ValidateSamples(rows, pack.LapTimeMs);
            // Only published channels are read for finiteness; an unpublished channel's value is
            // ignored even if it is NaN.
            foreach (var row in rows)
                foreach (var channel in PistaSocialLapContract.Channels)
                    if (PistaSocialLapContract.HasObservation(channel.Metadata.Id, (LapChannelMask)row.PublishedChannels!) && !double.IsFinite(channel.Read(row)))
                        return false;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NullReferenceException) { return false; }
    }

    /// <summary>
    /// A missing spline length is accepted, but a present one must be finite and positive, so 0 or
    /// NaN rejects. Every epoch id must parse as a GUID other than Guid.Empty.
    /// </summary>
    public static bool IsSupportedCapture(SessionCaptureDto? capture) => capture is { } native
      && (native.LapSplineLengthMeters is not { } splineLength || double.IsFinite(splineLength) && splineLength > 0)
      && PistaSocialLapContract.IsSupportedCapture(native.CaptureProfile, native.Schema, native.ContentFingerprints, native.SoftwareVersions)
      && native.PresentSignals?.Contains("sample-channel-mask:v1", StringComparer.Ordinal) == true
      && native.SourceEpochIds is { Count: > 0 } epochIds && epochIds.All(id => Guid.TryParse(id, out var guid) && guid != Guid.Empty);

    /// <summary>
    /// IsSupported runs first, which is what makes the Source! dereference hold.
    /// </summary>
    public static bool MatchesLocalSource(ReferenceLapPack pack, SessionIdentity? localIdentity, SessionCaptureDto? localCapture)
        => IsSupported(pack) && localIdentity?.IsComplete == true && pack.Source!.Identity == localIdentity
        && IsSupportedCapture(localCapture) && PistaSocialLapContract.MatchesCapture(pack.Source.Capture, localCapture);

    /// <summary>Verifies that each observed envelope value is a JSON number, and that an observed
    /// TyreWear is an array of four JSON numbers.</summary>
    internal static bool HasObservedJsonValues(JsonElement root, ReferenceLapPack pack)
    {
        // Assumes a pack that already passed IsSupported, since Frames and each frame's mask are
        // dereferenced unchecked. The JSON array length must equal the frame count so both can be
        // walked in step.
        if (!root.TryGetProperty(nameof(ReferenceLapPack.Frames), out var frames) || frames.ValueKind != JsonValueKind.Array || frames.GetArrayLength() != pack.Frames!.Count)
            return false;
        (LapChannelMask Bit, string Name)[] scalars =
        [
            (LapChannelMask.LapTime, nameof(TelemetryFrameSlim.CurrentLapTimeMs)),
            (LapChannelMask.LapSplineDistance, nameof(TelemetryFrameSlim.DistanceMeters)),
            (LapChannelMask.Speed, nameof(TelemetryFrameSlim.SpeedKmh)),
            (LapChannelMask.Rpm, nameof(TelemetryFrameSlim.Rpm)),
            (LapChannelMask.Gear, nameof(TelemetryFrameSlim.Gear)),
            (LapChannelMask.Throttle, nameof(TelemetryFrameSlim.Throttle)),
            (LapChannelMask.Brake, nameof(TelemetryFrameSlim.Brake)),
            (LapChannelMask.Clutch, nameof(TelemetryFrameSlim.Clutch)),
            (LapChannelMask.Steering, nameof(TelemetryFrameSlim.SteeringAngle)),
            (LapChannelMask.NormalizedPosition, nameof(TelemetryFrameSlim.DistanceNorm)),
            (LapChannelMask.WorldPositionXZ, nameof(TelemetryFrameSlim.WorldX)),
            (LapChannelMask.WorldPositionXZ, nameof(TelemetryFrameSlim.WorldZ)),
            (LapChannelMask.Fuel, nameof(TelemetryFrameSlim.FuelLiters)),
            (LapChannelMask.BrakeBiasRear, nameof(TelemetryFrameSlim.BrakeBias)),
        ];
        // Advances through pack.Frames in step with the JSON array, pairing each element with the
        // mask of its deserialized frame.
        var index = 0;
        foreach (var frame in frames.EnumerateArray())
        {
            var channels = (LapChannelMask)pack.Frames[index++].PublishedChannels!.Value;
            // The test requires every bit of the entry, and WorldX and WorldZ share one bit, so a
            // published world position needs both fields to be numbers.
            foreach (var (bit, name) in scalars)
                if ((channels & bit) == bit && (!frame.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number))
                    return false;
            // TyreWear is tested on its own bit because it is an array rather than a scalar. For
            // example, [0.9, 0.8, "x", 0.7] fails on the string.
            if ((channels & LapChannelMask.TyreWear) != 0)
            {
                if (frame.TryGetProperty(nameof(TelemetryFrameSlim.TyreWear), out var tyres)
                    && tyres.ValueKind == JsonValueKind.Array && tyres.GetArrayLength() == 4
                    && !tyres.EnumerateArray().Any(value => value.ValueKind != JsonValueKind.Number))
                    continue;
                // Reached when TyreWear is published but the property is missing, is not an array,
                // does not have four entries or holds a non-number.
                return false;
            }
        }
        return true;
    }
}
