/*
 * Adapts the iRacing SDK to the agent's simulator-provider interface. TryConnect creates and
 * starts an SDK instance whose event callbacks run OnSessionInfo and OnTelemetryData. Session-info
 * events cache the track, car and player names in fields. Each telemetry event builds a new
 * TelemetryFrame from named channels, adds the cached names and stores it under a lock. ReadFrame
 * returns that latest frame only while the SDK reports a connection, so callers poll for data, and
 * Disconnect stops the SDK and clears the stored frame.
 */
using System;
using System.Threading;
using IRSDKSharper;
using Microsoft.Extensions.Logging;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.IRacing;

public sealed class IRacingProvider : ISimulatorProvider
{
    /// <summary>
    /// Optional; the parameterless constructor leaves it null, so every log call goes through the
    /// null-conditional operator.
    /// </summary>
    private readonly ILogger<IRacingProvider>? _logger;

    public IRacingProvider() { }

    public IRacingProvider(ILogger<IRacingProvider> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Created by each TryConnect and set to null by Disconnect; OnTelemetryData checks it for null
    /// before reading data.
    /// </summary>
    private IRacingSdk? _sdk;
    /// <summary>
    /// Guards only _latest, which the SDK callback writes and ReadFrame reads; the name fields and
    /// _connected are accessed without it.
    /// </summary>
    private readonly object _lock = new();
    private TelemetryFrame? _latest;
    private bool _connected;
    /// <summary>
    /// These start empty and keep their last value when a session update lacks the field, so frames
    /// sent before the first session-info event carry empty names.
    /// </summary>
    private string _trackName = string.Empty;
    private string _carModel = string.Empty;
    private string _playerName = string.Empty;

    public SimulatorId SimulatorId => SimulatorId.iRacing;

    public bool TryConnect()
    {
        try
        {
            _sdk = new IRacingSdk(false, false)
            {
                UpdateInterval = 1
            };
            _sdk.OnConnected += () =>
            {
                _connected = true;
                _logger?.LogInformation("[iRacing] Connected");
            };
            _sdk.OnDisconnected += () =>
            {
                _connected = false;
                _logger?.LogInformation("[iRacing] Disconnected");
            };
            _sdk.OnSessionInfo += OnSessionInfo;
            _sdk.OnTelemetryData += OnTelemetryData;
            _sdk.Start();

            // Waits up to about two seconds (20 polls of 100 ms) for the OnConnected callback to
            // set the flag, and stops early once it is set.
            for (var i = 0; i < 20 && !_connected; i++)
                Thread.Sleep(100);

            // Returns true whenever the SDK has started, even with no simulator connection;
            // ReadFrame then returns null until the SDK reports a connection.
            return _connected || _sdk.IsStarted;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[iRacing] TryConnect failed");
            // Tears down a partly built SDK so that a later TryConnect starts from a reset state.
            Disconnect();
            return false;
        }
    }

    public void Disconnect()
    {
        // Errors from Stop are swallowed so that the fields below are always reset.
        try { _sdk?.Stop(); } catch { /* ignore */ }
        _sdk = null;
        _connected = false;
        lock (_lock) _latest = null;
    }

    public TelemetryFrame? ReadFrame()
    {
        // Checks the SDK's own IsConnected rather than _connected; it returns null when there is
        // no SDK or when no frame has been stored yet.
        if (_sdk is not { IsConnected: true }) return null;
        lock (_lock) return _latest;
    }

    private void OnSessionInfo()
    {
        try
        {
            var info = _sdk?.Data.SessionInfo;
            if (info?.WeekendInfo is { } weekend)
            {
                _trackName = weekend.TrackName ?? _trackName;
            }

            if (info?.DriverInfo?.Drivers is { } drivers)
            {
                // Looks for the driver entry whose CarIdx matches the player's car index; if none
                // matches, the names keep their previous values.
                var idx = info.DriverInfo.DriverCarIdx;
                foreach (var d in drivers)
                {
                    if (d.CarIdx == idx)
                    {
                        // Prefers the screen name, then the car path, then the value already held.
                        _carModel = d.CarScreenName ?? d.CarPath ?? _carModel;
                        _playerName = d.UserName ?? _playerName;
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On a parse failure the cached names stay as they were, and the next session-info
            // event tries again.
            _logger?.LogDebug(ex, "[iRacing] SessionInfo parse issue");
        }
    }

    private void OnTelemetryData()
    {
        if (_sdk is null) return;
        try
        {
            var d = _sdk.Data;
            var speed = SafeFloat(d, "Speed");
            var lapPct = SafeFloat(d, "LapDistPct");
            var lat = SafeFloat(d, "Lat");
            var lon = SafeFloat(d, "Lon");
            var yaw = SafeFloat(d, "Yaw");

            // Speed goes from m/s to km/h (50 gives 180), steering from radians to degrees (0.5
            // gives about 28.6), and accelerations to g by dividing by 9.81 (19.62 gives 2.0).
            // Tyre wear is stored as one minus the channel value, and the brake temperature,
            // suspension and damage arrays stay at zero.
            var frame = new TelemetryFrame
            {
                SimulatorId = SimulatorId.iRacing,
                Timestamp = DateTime.UtcNow,
                TrackName = _trackName,
                CarModel = _carModel,
                PlayerName = _playerName,

                SpeedKmh = speed * 3.6f,
                Rpm = SafeFloat(d, "RPM"),
                Gear = SafeInt(d, "Gear"),
                Throttle = SafeFloat(d, "Throttle"),
                Brake = SafeFloat(d, "Brake"),
                Clutch = SafeFloat(d, "Clutch"),

                SteeringAngle = SafeFloat(d, "SteeringWheelAngle") * 57.295776f,

                AccGLateral = SafeFloat(d, "LatAccel") / 9.81f,
                AccGFrontal = SafeFloat(d, "LongAccel") / 9.81f,
                AccGVertical = SafeFloat(d, "VertAccel") / 9.81f,

                NormalizedCarPosition = lapPct,

                FuelLiters = SafeFloat(d, "FuelLevel"),
                LapCount = SafeInt(d, "Lap"),

                CurrentLapTimeMs = (int)(SafeDouble(d, "LapCurrentLapTime") * 1000),
                LastLapTimeMs = (int)(SafeDouble(d, "LapLastLapTime") * 1000),

                CurrentSectorIndex = Math.Max(0, SafeInt(d, "LapCurrentLapTime") >= 0 ? EstimateSector(lapPct) : 0),
                LastSectorTimeMs = (int)(SafeFloat(d, "LapLastLapTime") * 0),

                Position = SafeInt(d, "PlayerCarPosition"),
                IsValidLap = !SafeBool(d, "OnPitRoad") && !SafeBool(d, "IsInGarage"),
                SessionType = "iRacing",

                TyreTemps = new[]
                {
                    SafeFloat(d, "LFtempCL"),
                    SafeFloat(d, "RFtempCL"),
                    SafeFloat(d, "LRtempCL"),
                    SafeFloat(d, "RRtempCL"),
                },
                TyrePressures = new[]
                {
                    SafeFloat(d, "LFpressure"),
                    SafeFloat(d, "RFpressure"),
                    SafeFloat(d, "LRpressure"),
                    SafeFloat(d, "RRpressure"),
                },
                TyreWear = new[]
                {
                    1f - SafeFloat(d, "LFwearM"),
                    1f - SafeFloat(d, "RFwearM"),
                    1f - SafeFloat(d, "LRwearM"),
                    1f - SafeFloat(d, "RRwearM"),
                },

                BrakeTemp = new float[4],
                SuspensionTravel = new float[4],
                CarDamage = new float[5]
            };

            // Publish only the channels this car actually exposes.
            if (TryFloat(d, "FuelLevel", out _))
            {
                // SafeFloat returns 0 for a missing channel, so a value alone can't tell absent
                // from zero. These TryFloat probes set Published bits so that consumers know which
                // channels are real.
                frame.Published |= LapChannelMask.Fuel;
            }

            // Each tyre group is probed only through its left-front channel, and that one result
            // stands for all four corners.
            if (TryFloat(d, "LFtempCL", out _)) frame.Published |= LapChannelMask.TyreCore;
            if (TryFloat(d, "LFpressure", out _)) frame.Published |= LapChannelMask.TyrePressure;
            if (TryFloat(d, "LFwearM", out _)) frame.Published |= LapChannelMask.TyreWear;

            if (TryFloat(d, "dcTractionControl", out var tc))
            {
                frame.Tc = tc;
                frame.Published |= LapChannelMask.Tc;
            }

            if (TryFloat(d, "dcTractionControl2", out var tcSlip))
            {
                frame.TcSlip = tcSlip;
                frame.Published |= LapChannelMask.TcSlip;
            }

            if (TryFloat(d, "dcABS", out var abs))
            {
                frame.Abs = abs;
                frame.Published |= LapChannelMask.Abs;
            }

            if (TryFloat(d, "dcBrakeBias", out var bias))
            {
                frame.BrakeBias = bias;
                frame.Published |= LapChannelMask.BrakeBias;
            }

            if (TryFloat(d, "dcFuelMixture", out var mixture))
            {
                // The fuel mixture is truncated to an int, so 2.7 becomes 2.
                frame.MotorMap = (int)mixture;
                frame.Published |= LapChannelMask.MotorMap;
            }

            if (TryFloat(d, "dcAntiRollFront", out var arbFront))
            {
                frame.FrontArb = arbFront;
                frame.Published |= LapChannelMask.FrontArb;
            }

            if (TryFloat(d, "dcAntiRollRear", out var arbRear))
            {
                frame.RearArb = arbRear;
                frame.Published |= LapChannelMask.RearArb;
            }

            var lastRel = SafeFloat(d, "LapLastNLapSecs");

            lock (_lock)
            {
                // Swapping the reference under the lock means ReadFrame gets either the previous
                // complete frame or the new one.
                _latest = frame;
            }
        }
        catch (Exception ex)
        {
            // If mapping fails, this update is dropped and the previously stored frame stays in
            // place.
            _logger?.LogDebug(ex, "[iRacing] Telemetry map failed");
        }
    }

    /// <summary>
    /// Splits the lap into thirds by distance fraction: 0.2 gives 0, 0.5 gives 1, and 0.66 or more
    /// gives 2.
    /// </summary>
    private static int EstimateSector(float lapDistPct) => lapDistPct switch
    {
        < 0.33f => 0,
        < 0.66f => 1,
        _ => 2
    };

    /// <summary>
    /// Ignores TryFloat's success flag, so a missing or unreadable channel reads as 0.
    /// </summary>
    private static float SafeFloat(IRacingSdkData data, string name)
    {
        TryFloat(data, name, out var v);
        return v;
    }

    /// <summary>
    /// Any exception from the SDK lookup counts as the channel being absent, and the out value is
    /// set to 0 on that path.
    /// </summary>
    private static bool TryFloat(IRacingSdkData data, string name, out float value)
    {
        try
        {
            value = data.GetFloat(name);
            return true;
        }
        catch
        {
            value = 0f;
            return false;
        }
    }

    /// <summary>
    /// Uses the same pattern as SafeFloat for doubles, and the int and bool versions below do the
    /// same; any lookup failure gives 0 or false.
    /// </summary>
    private static double SafeDouble(IRacingSdkData data, string name)
    {
        try { return data.GetDouble(name); } catch { return 0; }
    }

    private static int SafeInt(IRacingSdkData data, string name)
    {
        try { return data.GetInt(name); } catch { return 0; }
    }

    private static bool SafeBool(IRacingSdkData data, string name)
    {
        try { return data.GetBool(name); } catch { return false; }
    }
}
