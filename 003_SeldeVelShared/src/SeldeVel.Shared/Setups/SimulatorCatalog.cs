namespace SeldeVel.Shared.Setups;

/// <summary>Catalogue ids of the titles the product knows (lower-case, stable; used as keys on disk and in the UI).</summary>
public static class CatalogId
{
    public const string Assetto = "assetto_corsa";
    public const string Acc = "acc";
    public const string IRacing = "iracing";
    public const string Lmu = "lmu";
    public const string Ams2 = "ams2";
    public const string F123 = "f1_23";
    public const string F124 = "f1_24";
    public const string F125 = "f1_25";
    public const string PistaMotorsport = "pista_motorsport";
}

/// <summary>One catalogue title: its id, display name, where its setups come from and their native file extensions.</summary>
public sealed record SimulatorCatalogEntry(
    string Id,
    string DisplayName,
    SimulatorFamily Family,
    string[] NativeExtensions,
    SetupConnectorStatus DefaultStatus,
    bool IsComingSoon = false);

/// <summary>The titles the product knows, in display order.</summary>
public static class SimulatorCatalog
{
    public static IReadOnlyList<SimulatorCatalogEntry> All { get; } =
    [
        new(CatalogId.Assetto, "Assetto Corsa", SimulatorFamily.PcFiles, [".ini"], SetupConnectorStatus.Available),
        new(CatalogId.Acc, "Assetto Corsa Competizione", SimulatorFamily.PcFiles, [".json"], SetupConnectorStatus.Unavailable),
        new(CatalogId.IRacing, "iRacing", SimulatorFamily.PcFiles, [".sto"], SetupConnectorStatus.Unavailable),
        new(CatalogId.Lmu, "Le Mans Ultimate", SimulatorFamily.PcFiles, [".svm"], SetupConnectorStatus.Available),
        new(CatalogId.Ams2, "Automobilista 2", SimulatorFamily.PcFiles, Ams2SetupIO.NativeExtensions, SetupConnectorStatus.Available),
        new(CatalogId.F123, "F1 23", SimulatorFamily.ConsoleUdp, [], SetupConnectorStatus.NotFileBased),
        new(CatalogId.F124, "F1 24", SimulatorFamily.ConsoleUdp, [], SetupConnectorStatus.NotFileBased),
        new(CatalogId.F125, "F1 25", SimulatorFamily.ConsoleUdp, [], SetupConnectorStatus.NotFileBased),
        new(CatalogId.PistaMotorsport, "PISTA Motorsport", SimulatorFamily.PcFiles, [".json"], SetupConnectorStatus.Available),
    ];

    /// <summary>The entry for a catalogue id (case-insensitive), or null.</summary>
    public static SimulatorCatalogEntry? Get(string? catalogId)
        => All.FirstOrDefault(entry => string.Equals(entry.Id, catalogId?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>True for the F1 titles, whose setups live in the game and arrive over UDP only.</summary>
    public static bool IsF1Title(string? catalogId)
        => Get(catalogId) is { Family: SimulatorFamily.ConsoleUdp };
}
