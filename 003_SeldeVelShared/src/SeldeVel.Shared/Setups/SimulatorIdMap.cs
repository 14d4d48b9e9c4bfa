using SeldeVel.Shared.Simulators;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Maps between the simulator ids sessions carry (the <see cref="SimulatorId"/> names, plus legacy spellings) and
/// the catalogue ids of <see cref="SimulatorCatalog"/>. Unknown ids pass through trimmed.
/// </summary>
public static class SimulatorIdMap
{
    private static readonly (string CatalogId, SimulatorId SessionId, string[] Aliases)[] Map =
    [
        (CatalogId.Assetto, SimulatorId.AssettoCorsa, ["ac", "assettocorsa"]),
        (CatalogId.Acc, SimulatorId.AssettoCorsaCompetizione, ["ac2", "assetto_corsa_competizione"]),
        (CatalogId.IRacing, SimulatorId.iRacing, []),
        (CatalogId.Lmu, SimulatorId.LeMansUltimate, ["le_mans_ultimate"]),
        (CatalogId.Ams2, SimulatorId.AMS2, ["automobilista2"]),
        (CatalogId.F123, SimulatorId.F123, ["f1_2023"]),
        (CatalogId.F124, SimulatorId.F124, ["f1_2024"]),
        (CatalogId.F125, SimulatorId.F125, ["f1_2025"]),
        (CatalogId.PistaMotorsport, SimulatorId.PISTAMotorsport, ["pista"]),
    ];

    private static int IndexOf(string? id)
    {
        var key = id?.Trim() ?? string.Empty;
        for (var i = 0; i < Map.Length; i++)
        {
            var (catalogId, sessionId, aliases) = Map[i];
            if (string.Equals(key, catalogId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, sessionId.ToString(), StringComparison.OrdinalIgnoreCase)
                || aliases.Contains(key, StringComparer.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>Catalogue id for a session or catalogue id; empty for null/blank.</summary>
    public static string ToCatalogId(string? simulatorId)
        => IndexOf(simulatorId) is var i and >= 0 ? Map[i].CatalogId : simulatorId?.Trim() ?? string.Empty;

    /// <summary>The simulator id sessions are recorded under (the <see cref="SimulatorId"/> name).</summary>
    public static string ToSessionSimulatorId(string? catalogId)
        => IndexOf(catalogId) is var i and >= 0 ? Map[i].SessionId.ToString() : catalogId?.Trim() ?? string.Empty;

    /// <summary>Display name of the title, or the id itself when unknown.</summary>
    public static string ToDisplayName(string? simulatorId)
        => SimulatorCatalog.Get(ToCatalogId(simulatorId))?.DisplayName ?? simulatorId?.Trim() ?? string.Empty;

    /// <summary>Id of the title's default image, which is keyed like session simulator ids.</summary>
    public static string ToTrackImageId(string? catalogId) => ToSessionSimulatorId(catalogId);

    /// <summary>Label of a title in the session filter.</summary>
    public static string ToFilterLabel(string? catalogId) => ToDisplayName(catalogId);

    /// <summary>Session simulator id for a filter label (a display name, catalogue id or session id).</summary>
    public static string FromFilterLabel(string? label)
    {
        var entry = SimulatorCatalog.All.FirstOrDefault(e =>
            string.Equals(e.DisplayName, label?.Trim(), StringComparison.OrdinalIgnoreCase));
        return ToSessionSimulatorId(entry?.Id ?? label);
    }
}
