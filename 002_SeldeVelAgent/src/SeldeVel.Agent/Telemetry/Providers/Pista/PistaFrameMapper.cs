/*
 * Turns accepted PISTA packets into telemetry frames, keeping per-identity state between calls.
 * Map drops non-accepted packets and unresolved identities, restarts distance tracking when the
 * resolved identity changes, and ignores a repeated sequence number. It then fills a frame whose
 * Published mask holds only channels that passed their range checks. Fuel capacity is tracked per
 * car and selection and reported through a read-and-clear flag. Capture describes the session from
 * the catalog, the current track length and the tracked capacity.
 */
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed class PistaFrameMapper
{
    private PistaMetadataCatalog _catalog;
    private PistaResolvedIdentity? _identity;
    private PistaLapDistanceTracker? _distance;
    /// <summary>
    /// Last mapped packet, used to skip repeated sequences and to detect a lap boundary.
    /// </summary>
    private PistaPacket? _previous;
    private string? _capacityCar;
    /// <summary>
    /// Key for the tracked capacity; Reset does not clear it, so the capacity survives identity
    /// resets for the same car and selection.
    /// </summary>
    private Guid _capacitySelection;
    private bool _capacityChanged;

    public PistaFrameMapper(PistaMetadataCatalog catalog) => _catalog = catalog;

    internal PistaDistanceFailure LastDistanceFailure { get; private set; }
    internal PistaIdentityFailure LastIdentityFailure { get; private set; }
    internal double? NativeFuelCapacityLiters { get; private set; }

    /// <summary>Whether the native fuel capacity changed, or was dropped
    /// for a different car or selection, since the last call; the flag
    /// is cleared by reading it.</summary>
    internal bool TakeFuelCapacityChange()
    {
        var result = _capacityChanged;
        _capacityChanged = false;
        return result;
    }

    /// <summary>Only a consistent structure sets the capacity: level
    /// inside [0, capacity] and capacity strictly positive. A value
    /// within 0.001 of the known capacity is not a change.</summary>
    private void ObserveFuelCapacity(PistaPacket packet, string carId, Guid selectionId)
    {
        if (_capacityCar != carId || _capacitySelection != selectionId)
        {
            _capacityCar = carId;
            _capacitySelection = selectionId;
            // A different source starts from that source alone: one
            // session's capacity never crosses into another.
            if (NativeFuelCapacityLiters is not null) _capacityChanged = true;
            NativeFuelCapacityLiters = null;
        }
        // A level up to 0.1% over capacity is tolerated: with capacity 50, level 50.04 passes
        // (limit 50.05) and 50.06 is rejected, keeping the earlier value.
        if (!float.IsFinite(packet.FuelLiters) || packet.FuelLiters < 0f ||
            !float.IsFinite(packet.FuelCapacityLiters) ||
            packet.FuelCapacityLiters <= 0f ||
            packet.FuelLiters > packet.FuelCapacityLiters * 1.001f) return;
        // With 60 known, a reading of 60.0005 is not a change and the flag stays as it was.
        if (NativeFuelCapacityLiters is { } known &&
            Math.Abs(known - packet.FuelCapacityLiters) < 0.001) return;
        NativeFuelCapacityLiters = packet.FuelCapacityLiters;
        _capacityChanged = true;
    }

    /// <summary>
    /// Fuel capacity and the failure properties are left untouched.
    /// </summary>
    internal void Reset()
    {
        _identity = null;
        _distance = null;
        _previous = null;
    }

    internal TelemetryFrame? Map(PistaPacket packet, PistaManualSelection? selection,
        bool recordingEnabled = false)
    {
        if (packet.Status != PistaPacketStatus.Accepted) { Reset(); return null; }
        if (!_catalog.TryResolve(packet, out var identity, out var failure))
        {
            LastIdentityFailure = failure;
            Reset();
            return null;
        }
        LastIdentityFailure = PistaIdentityFailure.None;
        // A new identity discards the previous packet and starts a distance tracker for that
        // identity.
        if (_identity != identity)
        {
            Reset();
            _identity = identity;
            _distance = new(identity);
        }
        // Re-reading the same sequence yields no frame and is checked before fuel or distance
        // state changes.
        if (_previous?.Sequence == packet.Sequence) return null;
        ObserveFuelCapacity(packet, identity.CarPrefabId, selection?.SelectionId ?? Guid.Empty);
        var previous = _previous;
        // With the previous packet at sequence 41 and lap 2, a packet at 42 and lap 3 is a
        // boundary; a skipped packet (43) is not. The 64-bit subtraction keeps large lap counts
        // from wrapping.
        var boundary = previous is not null && packet.Sequence - previous.Sequence == 1 &&
            (long)packet.CompletedLaps - previous.CompletedLaps == 1;
        var distanceReady = _distance!.TryAdvance(packet, out var coordinate, out var distanceFailure);
        LastDistanceFailure = distanceFailure;
        // Stored even when distance failed, so the next packet compares against this one.
        _previous = packet;

        var frame = new TelemetryFrame
        {
            SimulatorId = SimulatorId.PISTAMotorsport,
            Timestamp = packet.PublishedUtc,
            Published = ObservedSampleChannels(packet, distanceReady),
            CarModel = packet.VehicleName,
            TrackName = $"{packet.TrackName} / {packet.TrackConfiguration}",
            CarId = identity.CarPrefabId,
            TrackId = identity.Track.NativeId,
            LayoutKind = "named",
            LayoutId = identity.Track.NativeId,
            SpeedKmh = packet.SpeedKmh,
            Rpm = packet.Rpm,
            MaxRpm = packet.MaxRpm,
            Gear = packet.NativeGear,
            Throttle = packet.Throttle,
            Brake = packet.Brake,
            Clutch = packet.Clutch,
            SteeringAngle = packet.SteeringDegrees,
            IsPaused = !packet.InGarage && packet.NativeMode is { } native && !native.AllowsDriving,
            IsInPit = packet.InGarage,
            IsInPitLine = packet.InPitlane,
            LapCount = packet.CompletedLaps,
            CompletedLaps = packet.CompletedLaps,
            CurrentLapTimeMs = Math.Max(0, packet.CurrentLapMs),
            LastLapTimeMs = Math.Max(0, packet.LastLapMs),
            BestLapTimeMs = Math.Max(0, packet.BestLapMs),
            IsValidLap = boundary ? packet.LastLapValid : packet.CurrentLapValid,
            Position = Math.Max(0, packet.Position),
            NormalizedCarPosition = packet.NormalizedPosition,
            DistanceTraveled = distanceReady ? coordinate.Meters : 0,
            DistanceIsLapSpline = distanceReady,
            CarWorldX = packet.WorldX,
            CarWorldY = packet.WorldY,
            CarWorldZ = packet.WorldZ,
            SessionType = recordingEnabled ? selection?.SessionType ?? "" : "",
            SessionInstanceId = selection?.SelectionId.ToString("N") ?? ""
        };
        // A negative capacity is clamped to 0 while the raw level is still published.
        if (packet.FuelLiters >= 0f)
        {
            // An unknown maximum keeps the raw amount with a zero
            // capacity.
            frame.FuelLiters = packet.FuelLiters;
            frame.MaxFuelLiters = Math.Max(0f, packet.FuelCapacityLiters);
            frame.Published |= LapChannelMask.Fuel;
        }
        var bias = packet.RearBrakeBiasFraction;
        // NaN fails this range pattern, so the bias channel is published only for values in [0,
        // 1].
        if (bias is >= 0 and <= 1)
        {
            frame.BrakeBias = (float)packet.RearBrakeBiasFraction;
            frame.Published |= LapChannelMask.BrakeBias;
        }
        if (packet.TyreRemainingFraction.Length == 4 &&
            packet.TyreRemainingFraction.All(t => t is >= 0 and <= 1))
        {
            frame.TyreWear = packet.TyreRemainingFraction.Select(t => (float)t).ToArray();
            frame.Published |= LapChannelMask.TyreWear;
        }
        // Each velocity vector is set only when all three parts are finite and fit in a float; no
        // Published flag is added for it.
        if (packet.WorldVelocityMps.Length == 3 && packet.WorldVelocityMps.All(v =>
                double.IsFinite(v) && Math.Abs(v) <= float.MaxValue))
        {
            frame.VelocityX = (float)packet.WorldVelocityMps[0];
            frame.VelocityY = (float)packet.WorldVelocityMps[1];
            frame.VelocityZ = (float)packet.WorldVelocityMps[2];
        }
        if (packet.LocalVelocityMps.Length == 3 && packet.LocalVelocityMps.All(v =>
                double.IsFinite(v) && Math.Abs(v) <= float.MaxValue))
        {
            frame.LocalVelocityX = (float)packet.LocalVelocityMps[0];
            frame.LocalVelocityY = (float)packet.LocalVelocityMps[1];
            frame.LocalVelocityZ = (float)packet.LocalVelocityMps[2];
        }

        // At a boundary the last lap's sector seconds are used; otherwise a sector has a time only
        // once passed. In sector 3, indexes 0 and 1 get times and index 2 gets 0.
        static int Sector(PistaPacket packet, bool boundary, int index)
        {
            if (boundary) return SecondsToMs(packet.LastSectorSeconds, index);
            return packet.CurrentSector > index + 1 && packet.CurrentSectorMs.Length == 3
                ? Math.Max(0, packet.CurrentSectorMs[index]) : 0;
        }
        if (packet.CurrentSector is >= 1 and <= 3)
        {
            frame.SectorCount = 3;
            frame.CurrentSectorIndex = packet.CurrentSector - 1;
            frame.Sector1TimeMs = Sector(packet, boundary, 0);
            frame.Sector2TimeMs = Sector(packet, boundary, 1);
            frame.Sector3TimeMs = Sector(packet, boundary, 2);
        }
        return frame;
    }

    /// <summary>
    /// For example, 32.4567 s becomes 32457 ms; a negative value, 3600 or more, or an array not of
    /// length 3 gives 0.
    /// </summary>
    private static int SecondsToMs(double[] values, int index) =>
        values.Length == 3 && values[index] is >= 0 and < 3600
            ? (int)Math.Round(values[index] * 1000) : 0;

    /// <summary>Only fields accepted off the wire are claimed; a channel
    /// that was not actually observed is never advertised.</summary>
    private static LapChannelMask ObservedSampleChannels(PistaPacket packet, bool distanceReady)
    {
        var channels = LapChannelMask.None;
        if (float.IsFinite(packet.SpeedKmh)) channels |= LapChannelMask.Speed;
        if (packet.Rpm >= 0) channels |= LapChannelMask.Rpm;
        // Gear counts as observed from -1 upward.
        if (packet.NativeGear >= -1) channels |= LapChannelMask.Gear;
        if (float.IsFinite(packet.Throttle)) channels |= LapChannelMask.Throttle;
        if (float.IsFinite(packet.Brake)) channels |= LapChannelMask.Brake;
        if (float.IsFinite(packet.Clutch)) channels |= LapChannelMask.Clutch;
        if (float.IsFinite(packet.SteeringDegrees)) channels |= LapChannelMask.Steering;
        if (float.IsFinite(packet.WorldX) && float.IsFinite(packet.WorldZ))
            channels |= LapChannelMask.WorldPositionXZ;
        if (packet.HasTrackCoordinate) channels |= LapChannelMask.NormalizedPosition;
        if (packet.CurrentLapMs >= 0) channels |= LapChannelMask.LapTime;
        if (distanceReady) channels |= LapChannelMask.LapSplineDistance;
        return channels;
    }

    /// <summary>
    /// The catalog's source hashes are copied into a new ordinal dictionary, and the manual session
    /// signals appear only when a selection is given.
    /// </summary>
    internal SessionCaptureDto Capture(Guid sourceContext, PistaManualSelection? selection) => new()
    {
        CaptureProfile = _catalog.ProfileId,
        Schema = "pista-shm-v2.2-local-reference-v1",
        LapSplineLengthMeters = _identity?.Track.NominalLengthMeters,
        NativeFuelCapacityLiters = NativeFuelCapacityLiters,
        HandshakeConfirmed = false,
        PresentSignals = [
            "pista-abi-v2",
            "native-spline-position",
            "local-build-reference",
            "sample-channel-mask:v1",
            .. selection is not null ? new[] {
                "session-type:manual",
                $"pista-manual-phase:{selection.Phase}",
                $"pista-manual-selection:{selection.SelectionId:N}",
            } : []
        ],
        MissingSignals = ["native-session-type", "native-session-id",
            "explicit-replay", "explicit-trackwalk", "explicit-pause"],
        SourceEpochIds = [sourceContext.ToString("N")],
        ContentFingerprints = _catalog.SourceHashes.ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
        SoftwareVersions = new(StringComparer.Ordinal)
        {
            ["pistaGameVersion"] = _catalog.GameVersion,
            ["pistaSteamBuild"] = _catalog.SteamBuildId.ToString(
                System.Globalization.CultureInfo.InvariantCulture)
        }
    };
}
