/*
 * Reads the simulator's three named shared-memory pages (physics, graphics and static) and turns
 * each poll into a TelemetryFrame. TryConnect opens the mappings, sizes one reusable byte buffer
 * per page and marshals the static page once. ReadFrame refuses to run until that has happened,
 * and Disconnect releases everything and resets all per-connection state. On each call ReadFrame
 * copies the mapped bytes into the buffers, marshals them into structs, and gates on game status
 * and on a first published physics packet. It then fills the frame, the rivals and a condition
 * sample tagged with a per-connection epoch and a rising sequence. Car and track display names are
 * looked up in the game's install folder, found from the running process or from fixed fallback
 * paths, and cached per id.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Ac;

/// <summary>
/// Provides telemetry for Assetto Corsa.
/// </summary>
public class AcProvider : ISimulatorProvider
{
    /// <summary>
    /// Optional. Every log call uses ?., so the parameterless constructor and the mapping-opener
    /// constructor run without logging.
    /// </summary>
    private readonly ILogger<AcProvider>? _logger;
    /// <summary>
    /// Set once ReadFrame sees a complete physics page with a nonzero PacketId; until then every
    /// frame is withheld. TryConnect and Disconnect clear it, so each new connection waits again.
    /// </summary>
    private bool _physicsHasPublished;
    /// <summary>
    /// Mapping handles and view accessors are created together in TryConnect and disposed together
    /// in Disconnect. ReadFrame returns null while any accessor is null.
    /// </summary>
    private MemoryMappedFile? _physicsMmf;
    private MemoryMappedFile? _graphicsMmf;
    private MemoryMappedFile? _staticMmf;
    private MemoryMappedViewAccessor? _physicsAccessor;
    private MemoryMappedViewAccessor? _graphicsAccessor;
    private MemoryMappedViewAccessor? _staticAccessor;
    /// <summary>
    /// Reusable per-page buffers, each sized to its struct. Bytes past what a read fills keep their
    /// earlier contents, which are zeros right after TryConnect.
    /// </summary>
    private byte[]? _physicsBuffer;
    private byte[]? _graphicsBuffer;
    private byte[]? _staticBuffer;
    /// <summary>
    /// One-shot flag for the graphics layout log line. Disconnect resets it so each connection logs
    /// the line once.
    /// </summary>
    private bool _loggedGraphicsLayout = false;

    // One-shot warning flag for a static page that carries no usable spline
    // length. Without it AcLapDistance never resolves and lap distance falls
    // back to the integrated distance.
    private bool _loggedNoSpline = false;

    // Friendly name cache
    private string? _cachedCarId;
    private string? _cachedCarName;
    /// <summary>
    /// The track cache key combines track and configuration, so switching layout on the same track
    /// triggers a new lookup.
    /// </summary>
    private string? _cachedTrackKey;
    private string? _cachedTrackName;

    // Condition samples carry a per-connection epoch and a sequence that
    // only ever increases within that connection.
    private Guid _conditionSourceEpochId;
    private long _conditionSequence;

    // The static page is marshalled once on connect; ReadFrame refuses to
    // run until that has happened.
    private SPageFileStatic? _cachedStatic;
    private bool _staticCached;
    /// <summary>
    /// Struct sizes are fixed at construction. They size each buffer and cap each read, and a read
    /// counts as complete only when it reaches the full size.
    /// </summary>
    private readonly int _physicsSize = Marshal.SizeOf<SPageFilePhysics>();
    private readonly int _graphicsSize = Marshal.SizeOf<SPageFileGraphics>();
    private readonly int _staticSize = Marshal.SizeOf<SPageFileStatic>();

    // Win32 imports used to resolve a process path when MainModule is not accessible
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Limited-information access right passed to OpenProcess; it is enough for
    /// QueryFullProcessImageName.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Gets the simulator identifier.
    /// </summary>
    public SimulatorId SimulatorId => SimulatorId.AssettoCorsa;

    // The grid arrays are only trusted when the graphics read reaches through PlayerCarID.
    private static readonly int GraphicsMultiCarMinBytes =
        System.Runtime.InteropServices.Marshal.OffsetOf<SPageFileGraphics>(nameof(SPageFileGraphics.PlayerCarID)).ToInt32() + 4;

    // AC reports at most this many cars in the grid arrays.
    private const int MaxCars = 60;

    /// <summary>
    /// Game install directory. It stays null until ResolveAcDirectory finds one and is cleared on
    /// Disconnect, so the next connection resolves it again.
    /// </summary>
    private string? _acDir = null;
    /// <summary>
    /// Opens each named mapping read-only, and the internal constructor can replace it.
    /// OpenExisting throws when the name does not exist, which TryConnect turns into a false
    /// result.
    /// </summary>
    private readonly Func<string, MemoryMappedFile> _openMapping = (name) => MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);

    public AcProvider() { }

    public AcProvider(ILogger<AcProvider> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Accepts a replacement mapping opener, so pages can come from mappings other than the live
    /// named ones. No logger is set on this path.
    /// </summary>
    internal AcProvider(Func<string, MemoryMappedFile> openMapping)
    {
        _openMapping = openMapping;
    }

    public bool TryConnect()
    {
        try
        {
            // If any open or view creation throws, the catch releases whatever was already created
            // via Disconnect and returns false, so a partly opened set is not kept.
            _physicsMmf = _openMapping("Local\\acpmf_physics");
            _graphicsMmf = _openMapping("Local\\acpmf_graphics");
            _staticMmf = _openMapping("Local\\acpmf_static");
            // Offset 0 with size 0 maps each page from its start to its end, so Capacity reflects
            // the real mapping size, which ReadMapped may find smaller than the struct.
            _physicsAccessor = _physicsMmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _graphicsAccessor = _graphicsMmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _staticAccessor = _staticMmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

            // Allocate the full struct size. ReadMapped reports how much of
            // each buffer was actually filled from the mapping.
            _physicsBuffer = new byte[_physicsSize];
            _graphicsBuffer = new byte[_graphicsSize];
            _staticBuffer = new byte[_staticSize];

            // Fill the static buffer before marshalling it.
            ReadMapped(_staticAccessor, _staticBuffer, _staticSize);
            // The static page is marshalled even when the mapping was shorter than the struct; the
            // unread bytes stay zero from allocation. Setting _staticCached only after this step
            // is what lets ReadFrame proceed.
            _cachedStatic = PinnedMarshal<SPageFileStatic>(_staticBuffer);
            _staticCached = true;

            // A fresh epoch per connection and a sequence reset to zero make the first condition
            // sample of each connection carry sequence 1.
            _conditionSourceEpochId = Guid.NewGuid();
            _conditionSequence = 0;
            _physicsHasPublished = false;

            return true;
        }
        catch
        {
            // Disconnect skips members that are still null, so it can clear a partly built
            // connection.
            Disconnect();
            return false;
        }
    }

    /// <summary>
    /// Calling it twice, or before TryConnect, only nulls fields that are already null. It also
    /// resets the one-shot log flags, the name caches and the physics gate, and sets the condition
    /// epoch to Guid.Empty.
    /// </summary>
    public void Disconnect()
    {
        _physicsAccessor?.Dispose();
        _graphicsAccessor?.Dispose();
        _staticAccessor?.Dispose();
        _physicsMmf?.Dispose();
        _graphicsMmf?.Dispose();
        _staticMmf?.Dispose();

        _physicsAccessor = null;
        _graphicsAccessor = null;
        _staticAccessor = null;
        _physicsMmf = null;
        _graphicsMmf = null;
        _staticMmf = null;
        _physicsBuffer = null;
        _graphicsBuffer = null;
        _staticBuffer = null;
        _staticCached = false;

        _loggedGraphicsLayout = false;
        _loggedNoSpline = false;

        // Clear friendly name caches on disconnect
        _cachedCarId = null;
        _cachedCarName = null;
        _cachedTrackKey = null;
        _cachedTrackName = null;
        _acDir = null;
        _conditionSourceEpochId = Guid.Empty;
        _conditionSequence = 0;
        _physicsHasPublished = false;

    }

    public TelemetryFrame? ReadFrame()
    {
        // A missing accessor or buffer, or a static page not yet marshalled, means there is no
        // connection, so the method returns null without touching shared memory.
        if (_physicsAccessor is null || _graphicsAccessor is null || _staticAccessor is null
            || _physicsBuffer is null || _graphicsBuffer is null || _staticBuffer is null
            || !_staticCached)
        {
            return null;
        }

        try
        {
            // All three pages are re-read on every call, the static page included, so layout, car
            // and track follow session changes without reconnecting. The returned counts say how
            // much of each buffer holds fresh bytes.
            var physReported = ReadMapped(_physicsAccessor, _physicsBuffer, _physicsSize);
            var grReported = ReadMapped(_graphicsAccessor, _graphicsBuffer, _graphicsSize);
            var statReported = ReadMapped(_staticAccessor, _staticBuffer, _staticSize);

            var physics = PinnedMarshal<SPageFilePhysics>(_physicsBuffer);
            var gr = PinnedMarshal<SPageFileGraphics>(_graphicsBuffer);
            var staticPage = PinnedMarshal<SPageFileStatic>(_staticBuffer);
            // wholePageRead tells the classifier whether the static fields came from a complete
            // page. A short read leaves the tail bytes from earlier reads, or zeros.
            var (layoutKind, layoutId) = AcLayoutIdentity.Classify(
                staticPage.TrackConfiguration,
                staticPage.SmVersion,
                staticPage.Track,
                staticPage.CarModel,
                wholePageRead: statReported >= _staticSize);

            var status = gr.Status;

            // Nothing to publish while AC is off or playing back a replay.
            if (status is AcStatus.Off or AcStatus.Replay)
            {
                return null;
            }

            // The shared memory exists before the game has produced any
            // telemetry, so hold back until physics has published a packet.
            if (!_physicsHasPublished)
            {
                // A short physics read or a PacketId of 0 means nothing has been published yet.
                // Once this passes, the flag stays set and later frames skip the check even if
                // PacketId returns to 0.
                if (physReported < _physicsSize || physics.PacketId == 0)
                    return null;
                _physicsHasPublished = true;
                _logger?.LogInformation(
                    "[AcProvider] First published physics packet {Packet}: air={Air}C track={Track}C",
                    physics.PacketId, physics.AirTemp, physics.RoadTemp);
            }

            // The block must be big enough AND carry plausible grid fields.
            var hasMultiCar = grReported >= GraphicsMultiCarMinBytes
                && HasUsableMultiCar(gr);

            // One-shot layout diagnostic.
            if (!_loggedGraphicsLayout)
            {
                // Logged from the first frame that gets past the status and physics gates, not
                // from TryConnect.
                _loggedGraphicsLayout = true;
                _logger?.LogInformation(
                    "[AcProvider] Graphics MMF {Cap} bytes, read {Read}, ActiveCars={Active}, NumCars={Num}, multi={Multi}, Status={Status}",
                    _graphicsAccessor.Capacity, grReported,
                    gr.ActiveCars, staticPage.NumCars, hasMultiCar, gr.Status);
            }

            // Lap distance from the normalized spline position and the static
            // page's track spline length — see AcLapDistance.cs.
            var trackSplineLength = staticPage.TrackSPlineLength;
            // When the spline length is unusable, TryResolve returns false and DistanceTraveled
            // below takes the graphics page's own distance. The warning fires once per connection.
            bool splineResolved = AcLapDistance.TryResolve(
                gr.NormalizedCarPosition, trackSplineLength, out var lapDistanceM);
            if (!splineResolved && !_loggedNoSpline)
            {
                _loggedNoSpline = true;
                _logger?.LogWarning(
                    "[AcProvider] The static page has no usable track spline length ({Length}): "
                    + "lap distance falls back to integrating speed, so laps will not line up with "
                    + "other sessions.",
                    trackSplineLength);
            }

            // Without a usable grid, rivals is an empty list rather than null, and the player's
            // position comes from the graphics page's own coordinate array.
            var rivals = hasMultiCar ? BuildRivals(gr) : new List<RivalEntry>();
            GetPlayerWorld(gr, hasMultiCar, out var carx, out var cary, out var carz);

            // Gear shifts by one, so raw 0 gives -1 and raw 2 gives 1. Clutch is inverted, so a
            // raw 0.25 gives 0.75. PenaltyTime is scaled by 1000 and truncated, so 2.5 gives 2500.
            // NumberOfCars receives 0 instead of ActiveCars when the grid is unusable, leaving the
            // count to static NumCars via SessionGrid. Vector fields read indices 0 to 2, with 0
            // for missing entries, and CopyArray pads the per-wheel arrays to four.
            var frame = new TelemetryFrame
            {
                SimulatorId = SimulatorId.AssettoCorsa,
                SpeedKmh = physics.SpeedKmh,
                Rpm = physics.Rpms,
                Gear = physics.Gear - 1, // AC 0=R, 1=N, 2=1st.  -1=R, 0=N, 1=1st
                FuelLiters = physics.Fuel,
                MaxFuelLiters = staticPage.MaxFuel,

                Throttle = physics.Gas,
                Brake = physics.Brake,
                Clutch = 1f - physics.Clutch,
                SteeringAngle = physics.SteerAngle,
                AccGLateral = physics.AccG?.Length > 0 ? physics.AccG[0] : 0,
                AccGFrontal = physics.AccG?.Length > 1 ? physics.AccG[1] : 0,
                AccGVertical = physics.AccG?.Length > 2 ? physics.AccG[2] : 0,
                VelocityX = physics.Velocity?.Length > 0 ? physics.Velocity[0] : 0,
                VelocityY = physics.Velocity?.Length > 1 ? physics.Velocity[1] : 0,
                VelocityZ = physics.Velocity?.Length > 2 ? physics.Velocity[2] : 0,
                LocalVelocityX = physics.LocalVelocity?.Length > 0 ? physics.LocalVelocity[0] : 0,
                LocalVelocityY = physics.LocalVelocity?.Length > 1 ? physics.LocalVelocity[1] : 0,
                LocalVelocityZ = physics.LocalVelocity?.Length > 2 ? physics.LocalVelocity[2] : 0,
                LocalAngularVelX = physics.LocalAngularVelocity?.Length > 0 ? physics.LocalAngularVelocity[0] : 0,
                LocalAngularVelY = physics.LocalAngularVelocity?.Length > 1 ? physics.LocalAngularVelocity[1] : 0,
                LocalAngularVelZ = physics.LocalAngularVelocity?.Length > 2 ? physics.LocalAngularVelocity[2] : 0,

                TyreTemps = CopyArray(physics.TyreCoreTemperature, 4),
                TyreTempInner = CopyArray(physics.TyreTempI, 4),
                TyreTempMiddle = CopyArray(physics.TyreTempM, 4),
                TyreTempOuter = CopyArray(physics.TyreTempO, 4),
                TyrePressures = CopyArray(physics.WheelsPressure, 4),
                TyreWear = CopyArray(physics.TyreWear, 4),
                TyreSlip = CopyArray(physics.WheelSlip, 4),
                TyreLoad = CopyArray(physics.WheelLoad, 4),
                WheelAngularSpeed = CopyArray(physics.WheelAngularSpeed, 4),
                TyreDirtyLevel = CopyArray(physics.TyreDirtyLevel, 4),
                CamberRad = CopyArray(physics.CamberRAD, 4),
                SuspensionTravel = CopyArray(physics.SuspensionTravel, 4),
                BrakeTemp = CopyArray(physics.BrakeTemp, 4),
                CarDamage = CopyArray(physics.CarDamage, 5),
                Heading = physics.Heading,
                Pitch = physics.Pitch,
                Roll = physics.Roll,
                CgHeight = physics.CgHeight,
                RideHeight = CopyArray(physics.RideHeight, 2),

                Tc = physics.Tc,
                Abs = physics.Abs,
                // AC has no explicit active flag for TC/ABS; derive it from
                // the engaged level.
                TcActive = physics.Tc > 0f,
                AbsActive = physics.Abs > 0f,
                Drs = physics.Drs,
                DrsAvailable = physics.DrsAvailable == 1,
                DrsEnabled = physics.DrsEnabled == 1,
                KersCharge = physics.KersCharge,
                KersInput = physics.KersInput,
                KersCurrentKJ = physics.KersCurrentKJ,
                ErsRecoveryLevel = physics.ErsRecoveryLevel,
                ErsPowerLevel = physics.ErsPowerLevel,
                ErsIsCharging = physics.ErsisCharging == 1,
                TurboBoost = physics.TurboBoost,
                BrakeBias = physics.BrakeBias,
                PerformanceMeter = physics.PerformanceMeter,
                EngineBrake = physics.EngineBrake,
                Ballast = physics.Ballast,
                AirTemp = physics.AirTemp,
                RoadTemp = physics.RoadTemp,
                AirDensity = physics.AirDensity,

                LapCount = gr.CompletedLaps,
                CurrentLapTimeMs = gr.iCurrentTime,
                LastLapTimeMs = gr.iLastTime,
                BestLapTimeMs = gr.iBestTime,
                TrackName = GetFriendlyTrackName(staticPage.Track, staticPage.TrackConfiguration),
                CarModel = GetFriendlyCarName(staticPage.CarModel),
                TrackId = staticPage.Track ?? string.Empty,
                LayoutKind = layoutKind,
                LayoutId = layoutId,
                CarId = staticPage.CarModel ?? string.Empty,
                Position = gr.Position,
                CompletedLaps = gr.CompletedLaps,
                SessionTimeLeft = gr.SessionTimeLeft,
                DistanceTraveled = splineResolved ? lapDistanceM : gr.DistanceTraveled,
                // Tells consumers whether DistanceTraveled is the lap spline
                // distance or AC's own distance value.
                DistanceIsLapSpline = splineResolved,
                NormalizedCarPosition = gr.NormalizedCarPosition,
                CarWorldX = carx,
                CarWorldY = cary,
                CarWorldZ = carz,
                CurrentSectorIndex = gr.CurrentSectorIndex,
                LastSectorTimeMs = gr.LastSectorTime,
                TyreCompound = gr.TyreCompound,
                Flag = gr.Flag,
                PenaltyTimeMs = (int)(gr.PenaltyTime * 1000),
                NumberOfLaps = gr.NumberOfLaps,
                // ActiveCars only counts when the grid arrays look usable.
                NumberOfCars = SessionGrid.ResolveCarCount(hasMultiCar ? gr.ActiveCars : 0, staticPage.NumCars),
                PlayerCarID = gr.PlayerCarID,

                IsInPit = gr.IsInPit == 1,
                IsInPitLine = gr.IsInPitLane == 1 || physics.PitLimiterOn == 1,
                PitLimiterOn = physics.PitLimiterOn == 1,

                IsValidLap = true, // Assume valid unless AC provides a specific flag if any

                NumberOfTyresOut = physics.NumberOfTyresOut,
                IsAIControlled = physics.IsAIControlled == 1,
                SessionType = MapSessionType(gr.Session),
                IsPaused = gr.Status == AcStatus.Pause,

                PlayerName = staticPage.PlayerName,
                PlayerSurname = staticPage.PlayerSurname,
                PlayerNick = staticPage.PlayerNick,

                MaxRpm = staticPage.MaxRpm,
                SectorCount = staticPage.SectorCount,

                PenaltiesEnabled = staticPage.PenaltiesEnabled == 1,

                AidFuelRate = staticPage.AidFuelRate,
                AidTyreRate = staticPage.AidTireRate,
                AidMechanicalDamage = staticPage.AidMechanicalDamage,
                AidTyreBlankets = staticPage.AidAllowTyreBlankets == 1,
                AidStabilityControl = staticPage.AidStabilityControl,
                AidAutoClutch = staticPage.AidAutoClutch == 1,
                AidAutoBlip = staticPage.AidAutoBlip == 1,

                Rivals = rivals,

                Timestamp = DateTime.UtcNow,
            };

            // The completeness flags record whether the physics and static reads covered the full
            // struct. The pre-increment numbers samples 1, 2, 3 and so on within one epoch, and
            // Stopwatch.GetTimestamp gives a monotonic capture time.
            var conditionRaw = new AcConditionRawSample(
                _conditionSourceEpochId,
                ++_conditionSequence,
                Stopwatch.GetTimestamp(),
                physReported >= _physicsSize,
                statReported >= _staticSize,
                /*packageInvalid*/ false,
                physics.AirTemp,
                physics.RoadTemp,
                staticPage.AidFuelRate,
                staticPage.AidTireRate,
                staticPage.AidMechanicalDamage,
                staticPage.AidStabilityControl,
                staticPage.AidAllowTyreBlankets == 1,
                staticPage.AidAutoClutch == 1,
                staticPage.AidAutoBlip == 1,
                staticPage.PenaltiesEnabled == 1,
                physics.Tc,
                physics.Abs,
                physics.IsAIControlled == 1);

            frame.AcConditions = AcConditionSignalMapper.Map(conditionRaw);

            return frame;
        }
        catch
        {
            // Any exception while reading, marshalling or mapping drops just this frame, and the
            // connection stays open for the next call.
            return null;
        }
    }

    /// <summary>
    /// Copies min(Capacity, buffer length, struct size) bytes from offset 0 and returns that count.
    /// For example, a 1000-byte mapping with a 1200-byte struct copies 1000 bytes, and the caller
    /// treats 1000 &lt; 1200 as an incomplete page. A zero or negative count copies nothing and
    /// returns 0.
    /// </summary>
    static int ReadMapped(MemoryMappedViewAccessor accessor, byte[] buffer, int structSize)
    {
        var count = (int)Math.Min(accessor.Capacity, Math.Min(buffer.Length, structSize));
        if (count <= 0)
            return 0;

        accessor.ReadArray(0, buffer, 0, count);
        return count;
    }

    /// <summary>
    /// Multi-car data needs between 2 and MaxCars active cars plus both grid arrays. A lone car
    /// (ActiveCars 1) or an out-of-range count falls back to single-car handling.
    /// </summary>
    static bool HasUsableMultiCar(SPageFileGraphics gr)
    {
        if (gr.ActiveCars < 2 || gr.ActiveCars > MaxCars)
            return false;

        return gr.CarCoordinatesFlat != null && gr.CarID != null;
    }

    /// <summary>
    /// With a usable grid, the player's triple comes from the flat coordinate array at index ×3;
    /// index 2, for example, reads elements 6, 7 and 8, provided element 8 exists. If the player is
    /// not found, slot 0 is used. When the triple is out of range or there is no grid, the separate
    /// CarCoordinates array is read, with 0 for missing entries.
    /// </summary>
    static void GetPlayerWorld(SPageFileGraphics gr, bool hasMultiCar, out float x, out float y, out float z)
    {
        if (hasMultiCar)
        {
            var idx = IndexOfPlayer(gr);
            if (idx < 0)
                idx = 0; // single-car session safety fallback
            var base3 = idx * 3;
            var flat = gr.CarCoordinatesFlat;
            if (flat != null && base3 + 2 < flat.Length)
            {
                x = flat[base3];
                y = flat[base3 + 1];
                z = flat[base3 + 2];
                return;
            }
        }

        x = Coord(gr.CarCoordinates, 0);
        y = Coord(gr.CarCoordinates, 1);
        z = Coord(gr.CarCoordinates, 2);
    }

    static float Coord(float[]? values, int index) =>
        values != null && index < values.Length && index >= 0 ? values[index] : 0f;

    /// <summary>
    /// Searches linearly for PlayerCarID among the first min(ActiveCars, CarID length, MaxCars)
    /// ids. It returns -1 when the id is absent or when ActiveCars is zero or negative.
    /// </summary>
    static int IndexOfPlayer(SPageFileGraphics gr)
    {
        if (gr.CarID == null)
            return -1;

        var count = Math.Min(gr.ActiveCars, Math.Min(gr.CarID.Length, MaxCars));
        for (var i = 0; i < count; i++)
        {
            if (gr.CarID[i] == gr.PlayerCarID)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Builds one entry per active grid slot except the player's, skipping both the slot found by
    /// IndexOfPlayer and any slot carrying the player's id. Coordinates come from the flat array at
    /// slot ×3, with 0 for elements beyond its end. CarIndex keeps the grid slot, so the indices
    /// have a gap where the player sat.
    /// </summary>
    List<RivalEntry> BuildRivals(SPageFileGraphics gr)
    {
        var rivals = new List<RivalEntry>();
        var flat = gr.CarCoordinatesFlat;
        if (flat == null || gr.CarID == null) return rivals;

        // Only active cars — the arrays are longer than the grid.
        var activeCars = Math.Min(gr.ActiveCars, MaxCars);
        var playerIdx = IndexOfPlayer(gr);

        for (var i = 0; i < activeCars; i++)
        {
            // Stops at the end of CarID when that array is shorter than ActiveCars.
            if (i >= gr.CarID.Length) break;
            if (i == playerIdx) continue;
            if (gr.CarID[i] == gr.PlayerCarID) continue;

            var b = i * 3;
            rivals.Add(new RivalEntry
            {
                CarIndex = i,
                CarId = gr.CarID[i],
                LeaderboardPosition = 0,
                WorldX = flat.Length > b ? flat[b] : 0f,
                WorldY = flat.Length > b + 1 ? flat[b + 1] : 0f,
                WorldZ = flat.Length > b + 2 ? flat[b + 2] : 0f,
                IsPlayer = false,
            });
        }

        return rivals;
    }

    /// <summary>
    /// Always returns a new array of exactly length elements: longer sources are truncated, and
    /// shorter or null sources are padded with zeros. For example, a two-element source with length
    /// 4 gives [a, b, 0, 0].
    /// </summary>
    static float[] CopyArray(float[]? source, int length)
    {
        var dest = new float[length];
        if (source != null)
            Array.Copy(source, dest, Math.Min(source.Length, length));
        return dest;
    }

    /// <summary>
    /// Pins the buffer so its address stays fixed while PtrToStructure reads from it, and releases
    /// the pin even if marshalling throws. The buffer must be at least the size of T, and every
    /// caller passes a buffer allocated at that size.
    /// </summary>
    T PinnedMarshal<T>(byte[] buffer) where T : struct
    {
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Unrecognised session values map to "Invalid". Time Attack is the only label that contains a
    /// space.
    /// </summary>
    static string MapSessionType(AcSessionType session) => session switch
    {
        AcSessionType.Practice => "Practice",
        AcSessionType.Qualifying => "Qualifying",
        AcSessionType.Race => "Race",
        AcSessionType.Hotlap => "Hotlap",
        AcSessionType.TimeAttack => "Time Attack",
        AcSessionType.Drift => "Drift",
        AcSessionType.Drag => "Drag",
        _ => "Invalid",
    };

    /// <summary>
    /// Tries Process.MainModule first. If that throws, it opens the process with limited query
    /// rights and asks the OS for the image path; size goes in as the builder capacity and is
    /// updated by the call. Returns null when both routes fail, or when MainModule yields no
    /// module.
    /// </summary>
    string? SafeGetProcessPath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[AcProvider] MainModule query failed: {ex.Message}. Falling back to OpenProcess/QueryFullProcessImageName...");

            var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
            if (handle != IntPtr.Zero)
            {
                try
                {
                    try
                    {
                        var size = 1024;
                        var builder = new StringBuilder(size);
                        if (QueryFullProcessImageName(handle, 0, builder, ref size))
                            return builder.ToString();
                    }
                    catch (Exception queryEx)
                    {
                        _logger?.LogError(queryEx, "[AcProvider] QueryFullProcessImageName failed");
                    }
                }
                finally
                {
                    // Releases the handle whether or not the query succeeded.
                    CloseHandle(handle);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Runs only while no directory is known. It uses the first process named "acs" when one
    /// exists, and only when none is running does it check two fixed install folders in order. A
    /// process whose path cannot be read leaves _acDir null, so a later call tries again.
    /// </summary>
    void ResolveAcDirectory()
    {
        if (_acDir != null)
            return;

        try
        {
            var processes = Process.GetProcessesByName("acs");
            if (processes.Length > 0)
            {
                var path = SafeGetProcessPath(processes[0]);
                if (!string.IsNullOrEmpty(path))
                {
                    _acDir = Path.GetDirectoryName(path);
                    _logger?.LogInformation($"[AcProvider] Resolved AC directory: {_acDir}");
                }
                else
                {
                    _logger?.LogWarning("[AcProvider] SafeGetProcessPath returned null or empty path");
                }
            }
            else if (Directory.Exists("D:\\SteamLibrary\\steamapps\\common\\assettocorsa"))
            {
                _acDir = "D:\\SteamLibrary\\steamapps\\common\\assettocorsa";
            }
            else if (Directory.Exists("C:\\Program Files (x86)\\Steam\\steamapps\\common\\assettocorsa"))
            {
                _acDir = "C:\\Program Files (x86)\\Steam\\steamapps\\common\\assettocorsa";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[AcProvider] Failed to resolve AC directory: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the display name from the car's ui_car.json, or the id itself, and hands blank ids
    /// back unchanged. The result is cached per id, fallback included, so the file is read at most
    /// once per car per connection. When no install directory is found, the raw id is returned
    /// uncached and resolution is retried on the next call.
    /// </summary>
    string? GetFriendlyCarName(string? carModel)
    {
        if (string.IsNullOrWhiteSpace(carModel))
            return carModel;

        if (string.Equals(_cachedCarId, carModel, StringComparison.Ordinal) && _cachedCarName != null)
            return _cachedCarName;

        ResolveAcDirectory();
        if (string.IsNullOrEmpty(_acDir))
            return carModel;

        try
        {
            var jsonPath = Path.Combine(_acDir, "content", "cars", carModel, "ui", "ui_car.json");
            if (File.Exists(jsonPath))
            {
                var text = File.ReadAllText(jsonPath);
                // Takes the first "name": "..." pair in the text without parsing JSON, so empty
                // values and values containing a quote do not match. The capture is trimmed, so
                // "name": " GT Car " gives "GT Car".
                var match = Regex.Match(text, @"""name""\s*:\s*""([^""]+)""");
                if (match.Success)
                {
                    _cachedCarId = carModel;
                    _cachedCarName = match.Groups[1].Value.Trim();
                    _logger?.LogInformation("[AcProvider] Car display name: {Name}",
                        _cachedCarName);
                    return _cachedCarName;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[AcProvider] Exception resolving car friendly name for {carModel}: {ex.Message}");
        }

        // Fallback for missing ui_car.json or stock cars - cache the fallback to avoid repeated I/O
        _cachedCarId = carModel;
        _cachedCarName = carModel;
        return carModel;
    }

    /// <summary>
    /// Same lookup as for cars, keyed by track plus configuration. The NUL separator keeps pairs
    /// such as ("ab","c") and ("a","bc") apart. Unlike the car lookup, the fallback is cached even
    /// when no install directory is known.
    /// </summary>
    string? GetFriendlyTrackName(string? track, string? trackConfig)
    {
        if (string.IsNullOrWhiteSpace(track))
            return track;

        var key = $"{track}\0{trackConfig ?? string.Empty}";
        if (string.Equals(_cachedTrackKey, key, StringComparison.Ordinal) && _cachedTrackName != null)
            return _cachedTrackName;

        ResolveAcDirectory();
        var name = track;
        if (!string.IsNullOrEmpty(_acDir))
        {
            try
            {
                var configPath = "";
                // A non-blank configuration first tries its own ui_track.json under ui/<config>.
                // When that file is absent, the track-level ui_track.json is used instead.
                if (!string.IsNullOrWhiteSpace(trackConfig))
                {
                    configPath = Path.Combine(_acDir, "content", "tracks", track, "ui", trackConfig, "ui_track.json");
                }

                // Only use the config variant json if it exists
                if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
                {
                    configPath = Path.Combine(_acDir, "content", "tracks", track, "ui", "ui_track.json");
                }

                if (File.Exists(configPath))
                {
                    var text = File.ReadAllText(configPath);
                    var match = Regex.Match(text, @"""name""\s*:\s*""([^""]+)""");
                    if (match.Success)
                    {
                        name = match.Groups[1].Value.Trim();
                        _logger?.LogInformation("[AcProvider] Track display name: {Name}",
                            name);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning($"[AcProvider] Exception resolving track friendly name for {track}: {ex.Message}");
            }
        }

        // Cache the resulting name (fallback or resolved)
        _cachedTrackKey = key;
        _cachedTrackName = name;
        return name;
    }
}
