using System.Diagnostics;
using SeldeVel.Shared.Simulators;

namespace SeldeVel.Agent.Simulators;

/// <summary>
/// Passive local process detector for the agent: maps running process names to simulators.
/// Assetto Corsa Evo is intentionally absent and stays Unknown.
/// </summary>
public class SimulatorDetector : ISimulatorDetector
{
    private static readonly Dictionary<string, SimulatorId> ProcessMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "acs", SimulatorId.AssettoCorsa },
        { "AC2", SimulatorId.AssettoCorsaCompetizione },
        { "iRacingSim64DX11", SimulatorId.iRacing },
        { "Le Mans Ultimate", SimulatorId.LeMansUltimate },
        { "AMS2AVX", SimulatorId.AMS2 },
        { "AMS2", SimulatorId.AMS2 },
        { "F1_23", SimulatorId.F123 },
        { "F1_24", SimulatorId.F124 },
        { "F1_25", SimulatorId.F125 },
        { "PISTAMotorsport", SimulatorId.PISTAMotorsport }
    };

    public SimulatorId DetectRunningSimulator()
    {
        // When several mapped processes run at once, the first key enumerated that has a live
        // process wins.
        foreach (var name in ProcessMap.Keys)
        {
            try
            {
                // The name match is case-insensitive, and a process query that throws is skipped
                // so the next name is still tried.
                if (Process.GetProcessesByName(name).Length > 0)
                    return ProcessMap[name];
            }
            catch
            {
            }
        }
        return SimulatorId.Unknown;
    }
}
