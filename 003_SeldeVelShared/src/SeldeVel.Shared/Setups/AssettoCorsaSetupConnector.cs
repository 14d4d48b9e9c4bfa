/*
 * Implements ISetupConnector for Assetto Corsa by passing each call straight to the static
 * AssettoCorsaSetupIO helpers. The connector holds no state and always reports itself as
 * available. It only recognises the ".ini" extension.
 */
using System.Collections.Generic;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Conector de setups para Assetto Corsa: archivos .ini en
/// Documents/Assetto Corsa/setups/{car}/{track}/{name}.ini
/// </summary>
public sealed class AssettoCorsaSetupConnector : ISetupConnector
{
    public string SimulatorId => "assetto_corsa";
    public string DisplayName => "Assetto Corsa";
    public SetupConnectorStatus Status => SetupConnectorStatus.Available;
    public IReadOnlyList<string> NativeExtensions { get; } = [".ini"];

    public string GetDefaultRootHint() => AssettoCorsaSetupIO.GetDefaultRoot();

    public IReadOnlyList<NativeSetupFileInfo> ListSetups(string rootPath, string carId, string trackId)
        => AssettoCorsaSetupIO.ListSetups(rootPath, carId, trackId);

    /// <summary>
    /// Both out values (raw text and resolved path) are discarded. Callers of this interface
    /// therefore cannot tell whether the requested file or a fallback file was read.
    /// </summary>
    public SetupSnapshot? ReadSetup(string rootPath, string carId, string trackId, string nativeName)
        => AssettoCorsaSetupIO.ReadSetup(rootPath, carId, trackId, nativeName, out _, out _);

    public void WriteSetup(string rootPath, string carId, string trackId, string libraryName,
        SetupSnapshot payload, string? rawText = null)
        => AssettoCorsaSetupIO.WriteSetup(rootPath, carId, trackId, libraryName, payload, rawText);
}
