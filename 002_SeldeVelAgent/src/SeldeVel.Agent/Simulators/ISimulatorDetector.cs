using SeldeVel.Shared.Simulators;

namespace SeldeVel.Agent.Simulators;

/// <summary>
/// Local detector for the selected telemetry simulator.
/// It proves only local process/file state. It does not authenticate service ownership
/// and cannot authorize an upload or competition result.
/// </summary>
public interface ISimulatorDetector
{
    /// <summary>
    /// Both implementations shown return Unknown when nothing matches.
    /// </summary>
    SimulatorId DetectRunningSimulator();
}
