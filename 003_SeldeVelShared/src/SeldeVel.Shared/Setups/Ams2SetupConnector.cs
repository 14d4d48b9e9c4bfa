/*
 * Adapts Ams2SetupIO to ISetupConnector. Car and track ids are accepted but not used: listing
 * returns every native file in the one folder, reading resolves the native name to a leaf file
 * there, and writing stores the payload's raw bytes under the library name, ignoring rawText.
 */
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Conector de setups para Automobilista 2: archivos nativos en una sola carpeta
/// (&lt;carpeta de setups&gt;\&lt;nombre&gt;.vts), guardados y escritos tal cual.
/// </summary>
public sealed class Ams2SetupConnector : ISetupConnector
{
    public string SimulatorId => "ams2";
    public string DisplayName => "Automobilista 2";
    /// <summary>
    /// Reported as available whether or not the folder exists.
    /// </summary>
    public SetupConnectorStatus Status => SetupConnectorStatus.Available;
    public IReadOnlyList<string> NativeExtensions { get; } = Ams2SetupIO.NativeExtensions;

    public string GetDefaultRootHint() => Ams2SetupIO.GetDefaultRoot();

    public IReadOnlyList<NativeSetupFileInfo> ListSetups(string rootPath, string carId, string trackId)
        => Ams2SetupIO.ListDiskFiles(rootPath);

    public SetupSnapshot? ReadSetup(string rootPath, string carId, string trackId, string nativeName)
        => Ams2SetupIO.ReadSetupFile(Ams2SetupIO.ResolveNativePath(rootPath, nativeName));

    public void WriteSetup(string rootPath, string carId, string trackId, string libraryName,
        SetupSnapshot payload, string? rawText = null)
        => Ams2SetupIO.WriteSetupFile(rootPath, libraryName, payload);
}
