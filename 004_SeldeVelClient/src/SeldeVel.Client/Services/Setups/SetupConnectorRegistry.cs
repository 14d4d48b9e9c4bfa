/*
 * Maps simulator ids, ignoring case, to setup connectors. Four ids get working connectors, and
 * every other catalog entry gets an UnavailableSetupConnector built from its catalog id, name,
 * extensions and default status. Get throws KeyNotFoundException for unknown ids. SupportsSetups
 * returns false for those ids and for any connector whose status is not Available.
 */
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

public sealed class SetupConnectorRegistry
{
    private readonly Dictionary<string, ISetupConnector> _map;

    public SetupConnectorRegistry()
    {
        _map = new Dictionary<string, ISetupConnector>(StringComparer.OrdinalIgnoreCase)
        {
            ["assetto_corsa"] = new AssettoCorsaSetupConnector(),
            ["ams2"] = new Ams2SetupConnector(),
            ["lmu"] = new LmuSetupConnector(),
            ["pista_motorsport"] = new PistaSetupConnector(),
        };
        foreach (var entry in SimulatorCatalog.All.Where(e =>
            e.Id != "assetto_corsa" && e.Id != "ams2"
            && e.Id != "lmu"
            && e.Id != "pista_motorsport"))
        {
            _map[entry.Id] = new UnavailableSetupConnector(
                entry.Id, entry.DisplayName, entry.NativeExtensions, entry.DefaultStatus);
        }
    }

    /// <summary>
    /// Builds a new list on each read.
    /// </summary>
    public IReadOnlyList<ISetupConnector> All => _map.Values.ToList();

    public bool SupportsSetups(string simulatorId) =>
        _map.TryGetValue(simulatorId, out var c) && c.Status == SetupConnectorStatus.Available;

    public ISetupConnector Get(string simulatorId) =>
        _map.TryGetValue(simulatorId, out var c)
            ? c
            : throw new KeyNotFoundException($"Simulador desconocido: {simulatorId}");
}
