/*
 * Maps four simulator ids, ignoring case, to garage adapters, and Get returns null for any other
 * id. When acInstallPath is null, TrackImageService.GetAssettoCorsaInstallPath is used.
 * pistaProfile is passed to PistaGarageAdapter as given, even when null.
 */
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

public sealed class SetupGarageAdapterRegistry
{
    private readonly Dictionary<string, ISetupGarageAdapter> _map;

    public SetupGarageAdapterRegistry(
        Func<string?>? acInstallPath = null,
        Func<string, PistaSetupRangeProfile?>? pistaProfile = null)
    {
        _map = new Dictionary<string, ISetupGarageAdapter>(StringComparer.OrdinalIgnoreCase)
        {
            ["assetto_corsa"] = new AssettoCorsaGarageAdapter(
                acInstallPath ?? TrackImageService.GetAssettoCorsaInstallPath),
            ["ams2"] = new Ams2GarageAdapter(),
            ["pista_motorsport"] = new PistaGarageAdapter(pistaProfile),
            ["lmu"] = new LmuGarageAdapter(
                car => SeldeVel.Shared.Setups.LmuSetupRangeStore.ForClass(car)),
        };
    }

    public ISetupGarageAdapter? Get(string simulatorId)
        => _map.TryGetValue(simulatorId, out var adapter) ? adapter : null;
}
