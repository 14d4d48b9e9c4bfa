using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers;

/// <summary>One simulator's telemetry source, polled by the orchestrator while that simulator runs.</summary>
public interface ISimulatorProvider
{
    SimulatorId SimulatorId { get; }

    bool TryConnect();

    /// <summary>The latest frame, or null when the simulator published nothing new.</summary>
    TelemetryFrame? ReadFrame();

    void Disconnect();
}
