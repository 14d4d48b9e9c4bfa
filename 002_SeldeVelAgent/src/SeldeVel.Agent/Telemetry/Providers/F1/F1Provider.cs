/*
 * Connects the shared UDP listener to the simulator provider interface. TryConnect binds the
 * socket; ReadFrame polls for new datagrams and maps them into a frame, flagging it as paused when
 * the game is paused, spectating, or the player is in the garage.
 */
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;
using Microsoft.Extensions.Logging;

namespace SeldeVel.Agent.Telemetry.Providers.F1;

public sealed class F1Provider : ISimulatorProvider
{
    /// <summary>
    /// This DriverStatus value from lap data is taken to mean the car is in the garage.
    /// </summary>
    private const int DriverStatusInGarage = 0;

    private readonly F1UdpListener _listener;
    private readonly ILogger<F1Provider>? _logger;

    public SimulatorId SimulatorId { get; }

    /// <summary>
    /// The listener is passed in and may be shared, so this provider never disposes it.
    /// </summary>
    internal F1Provider(SimulatorId simulatorId, F1UdpListener listener, ILogger<F1Provider>? logger = null)
    {
        SimulatorId = simulatorId;
        _listener = listener;
        _logger = logger;
    }

    public bool TryConnect()
    {
        // Binding the shared UDP socket is the whole "connection" for UDP games.
        if (!_listener.EnsureBound())
        {
            return false;
        }

        _logger?.LogInformation(
            "[F1Provider] {Title} bound to the local F1 telemetry port. Waiting for datagrams (enable UDP telemetry in the game if nothing arrives).",
            SimulatorId);

        return true;
    }

    public void Disconnect()
    {
        // The shared listener outlives a single provider; nothing to release here.
    }

    public TelemetryFrame? ReadFrame()
    {
        // Poll returns null when no recognised datagram has arrived since the last call, so a
        // quiet socket also yields a null frame.
        var bundle = _listener.Poll();
        // Without both telemetry and lap data the mapper would produce a mostly empty frame, so no
        // frame is returned until both have arrived.
        if (bundle is not { Telemetry: not null, Lap: not null })
        {
            return null;
        }

        // Paused and spectating frames are still fully mapped; only the IsPaused flag sets them
        // apart.
        if (bundle.Session is { GamePaused: true } or { Spectating: true })
        {
            var pausedFrame = F1FrameMapper.Map(SimulatorId, bundle);
            pausedFrame.IsPaused = true;
            return pausedFrame;
        }

        // A player sitting in the garage is reported as paused.
        if (bundle.Lap.Value.DriverStatus == DriverStatusInGarage)
        {
            var garageFrame = F1FrameMapper.Map(SimulatorId, bundle);
            garageFrame.IsPaused = true;
            return garageFrame;
        }

        return F1FrameMapper.Map(SimulatorId, bundle);
    }
}
