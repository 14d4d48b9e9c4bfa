/*
 * Stands in for simulators that have no file connector. It reports a configurable id, name,
 * extensions and status. Its default root hint is empty, and every list, read or write call throws
 * InvalidOperationException naming the simulator.
 */
using System;
using System.Collections.Generic;

namespace SeldeVel.Shared.Setups;

/// <summary>Placeholder para simuladores sin conector de archivos.</summary>
public sealed class UnavailableSetupConnector : ISetupConnector
{
    /// <summary>
    /// When extensions are omitted, an empty list is used. The status defaults to Unavailable but
    /// can be set to another value, even though the file operations still throw.
    /// </summary>
    public UnavailableSetupConnector(
        string simulatorId,
        string displayName,
        IReadOnlyList<string>? extensions = null,
        SetupConnectorStatus status = SetupConnectorStatus.Unavailable)
    {
        SimulatorId = simulatorId;
        DisplayName = displayName;
        NativeExtensions = extensions ?? Array.Empty<string>();
        Status = status;
    }

    public string SimulatorId { get; }
    public string DisplayName { get; }
    public SetupConnectorStatus Status { get; }
    public IReadOnlyList<string> NativeExtensions { get; }

    public string GetDefaultRootHint() => string.Empty;

    /// <summary>
    /// This throws instead of returning an empty list, so callers must check Status or catch the
    /// exception before listing.
    /// </summary>
    public IReadOnlyList<NativeSetupFileInfo> ListSetups(string rootPath, string carId, string trackId)
        => throw new InvalidOperationException($"El soporte de setups para {DisplayName} no está disponible todavía.");

    public Shared.DTOs.SetupSnapshot? ReadSetup(string rootPath, string carId, string trackId, string nativeName)
        => throw new InvalidOperationException($"El soporte de setups para {DisplayName} no está disponible todavía.");

    public void WriteSetup(string rootPath, string carId, string trackId, string libraryName,
        Shared.DTOs.SetupSnapshot payload, string? rawText = null)
        => throw new InvalidOperationException($"El soporte de setups para {DisplayName} no está disponible todavía.");
}
