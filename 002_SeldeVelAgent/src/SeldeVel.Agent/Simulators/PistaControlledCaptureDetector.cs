using SeldeVel.Agent.Telemetry.Providers.Pista;
using SeldeVel.Shared.Simulators;

namespace SeldeVel.Agent.Simulators;

/// <summary>Reports Pista Motorsport only when a single bound process is found.</summary>
internal sealed class PistaControlledCaptureDetector : ISimulatorDetector
{
    /// <summary>
    /// Any null result from FindSingle maps to Unknown, and no process list is consulted here.
    /// </summary>
    public SimulatorId DetectRunningSimulator() =>
        PistaProcessBinding.FindSingle() is null ? SimulatorId.Unknown : SimulatorId.PISTAMotorsport;
}
